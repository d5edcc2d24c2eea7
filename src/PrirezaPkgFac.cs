using System.Collections.Generic;
using System.Linq;

namespace TelviRen
{
    /// <summary>
    /// Builds station packets: "##", the body's length in 4 digits, the body (KEY=VALUE pairs
    /// joined by ';', then "&amp;&amp;"), the CRC-16 of all that as 4 hex digits, then "\r\n".
    /// </summary>
    public class PrirezaPkgFac
    {
        public string GetPkgStr(Dictionary<string, string> pkgPairs)
        {
            var body = string.Join(";", pkgPairs.Select(p => p.Key + "=" + p.Value)) + "&&";
            var pkg = "##" + body.Length.ToString("D4") + body;
            return pkg + GetStrCrc(pkg).ToString("X4") + "\r\n";
        }

        /// <summary>
        /// The CRC-16 of HJ 212 over the text's ASCII bytes.
        /// </summary>
        public int GetStrCrc(string text)
        {
            var crc = 0xFFFF;
            foreach (var b in System.Text.Encoding.ASCII.GetBytes(text))
            {
                crc = (crc >> 8) ^ b;
                for (var i = 0; i < 8; i++)
                    crc = (crc & 1) != 0 ? (crc >> 1) ^ 0xA001 : crc >> 1;
            }
            return crc;
        }

        /// <summary>
        /// Replaces the CRC of a changed packet with the fresh one.
        /// </summary>
        public string ReCalCrc(string pkgStr)
        {
            var pkg = pkgStr.TrimEnd('\r', '\n');
            pkg = pkg.Substring(0, pkg.Length - 4);
            return pkg + GetStrCrc(pkg).ToString("X4") + "\r\n";
        }
    }
}
