namespace Model
{
    /// <summary>
    /// A sent command waiting for the station's B reply.
    /// </summary>
    public class ZzCmdSendStatusModel
    {
        public string Mn { get; set; }

        public string PkgStr { get; set; }

        public int RetryCount { get; set; }

        public string Cn { get; set; }

        public bool IsSendSuccess { get; set; }
    }
}
