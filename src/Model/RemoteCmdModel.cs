namespace Model
{
    /// <summary>
    /// A remote command from the command table or the command API.
    /// </summary>
    public class RemoteCmdModel
    {
        public string Tid { get; set; }

        public string StaMn { get; set; }

        public string CmdType { get; set; }

        public string ExeStatDetail { get; set; }
    }
}
