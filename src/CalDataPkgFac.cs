using System;
using System.Collections.Generic;
using Model;

namespace TelviRen
{
    /// <summary>
    /// Builds the A010 calibration packet of a 5-minute reading. Stations do not answer it.
    /// </summary>
    public class CalDataPkgFac
    {
        private static readonly CalDataPkgFac Instance = new CalDataPkgFac();
        private readonly PrirezaPkgFac _pkgFac = new PrirezaPkgFac();

        public static CalDataPkgFac GetInstance()
        {
            return Instance;
        }

        /// <summary>
        /// QN is the send time and DT the reading's own time, both to the minute. The value has two
        /// decimals in the current culture, so 3.14159 becomes "3.14", or "3,14" under a comma
        /// culture.
        /// </summary>
        public string GetCalDataPkg(string mn, ZzGkdModel reading)
        {
            // If GkdParam is "MN", "QN", "CN" or "DT", the initializer throws ArgumentException
            // for the duplicate key.
            var calPair = new Dictionary<string, string>
            {
                { "MN", mn },
                { "QN", DateTime.Now.ToString("yyyyMMddHHmm") },
                { "CN", "A010" },
                { reading.GkdParam, reading.GkdValue.ToString("F2") },
                { "DT", reading.GkdTime.ToString("yyyyMMddHHmm") }
            };
            return _pkgFac.GetPkgStr(calPair);
        }
    }
}
