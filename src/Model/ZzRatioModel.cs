namespace Model
{
    /// <summary>
    /// A dust ratio setting (GRatio) waiting to be sent.
    /// </summary>
    public class ZzRatioModel
    {
        public string Id { get; set; }

        public string Mn { get; set; }

        public double Gratio { get; set; }

        public double Sratio { get; set; }

        public double RandomH { get; set; }

        public double RandomL { get; set; }

        public int EnableSw { get; set; }
    }
}
