using System;

namespace Model
{
    /// <summary>
    /// One reading (GTransData) waiting to be sent.
    /// </summary>
    public class ZzGkdModel
    {
        /// <summary>
        /// Parsed from the ID column. A value that is not a GUID throws and ends that poll round.
        /// </summary>
        public Guid Uid { get; set; }

        public string GkdParam { get; set; }

        public double GkdValue { get; set; }

        public DateTime GkdTime { get; set; }

        public int Interval { get; set; }

        public int GkdParamType { get; set; }

        public int ExecIndex { get; set; }

        public int StationType { get; set; }
    }
}
