namespace Model
{
    /// <summary>
    /// A site command from the web service, sent to the station as it is.
    /// </summary>
    public class SiteCmdModel
    {
        public string Tid { get; set; }

        public string StaMn { get; set; }

        public string CmdContent { get; set; }
    }
}
