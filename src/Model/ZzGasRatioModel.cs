namespace Model
{
    /// <summary>
    /// A gas ratio setting (GRatioGas) waiting to be sent.
    /// </summary>
    public class ZzGasRatioModel
    {
        /// <summary>
        /// PrirezaCmdWatcher fills Id from the ID column as text and Mn from Did.
        /// </summary>
        public string Id { get; set; }

        public string Mn { get; set; }

        public double O3GRatio { get; set; }

        public double O3SRatio { get; set; }

        public double No2GRatio { get; set; }

        public double No2SRatio { get; set; }

        public double So2GRatio { get; set; }

        public double So2SRatio { get; set; }

        public double CogRatio { get; set; }

        public double CosRatio { get; set; }

        public double RandomH { get; set; }

        public double RandomL { get; set; }

        /// <summary>
        /// Read from the ESwitch column.
        /// </summary>
        public int EnableSw { get; set; }
    }
}
