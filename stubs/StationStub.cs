// Stand-in for a dust and gas monitoring station: it connects to the socket server, sends each
// line typed on standard input as one packet, prints each packet it receives and answers the
// commands A003 to A009 with B003 to B009.
using System;
using System.Collections.Generic;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelviRen.Stubs
{
    public static class StationStub
    {
        private static readonly PrirezaPkgFac PkgFac = new PrirezaPkgFac();

        public static int Run(string host, int port, string mn)
        {
            using (var client = new TcpClient(host, port))
            {
                var stream = client.GetStream();
                new Thread(() => Receive(stream, mn)) { IsBackground = true }.Start();
                string line;
                while ((line = Console.ReadLine()) != null)
                {
                    var words = line.Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);
                    if (words.Length == 0)
                        continue;
                    var pairs = new List<string>(words);
                    pairs.RemoveAt(0);
                    Send(stream, mn, DateTime.Now.ToString("yyyyMMddHHmm"), words[0], pairs);
                }
            }
            return 0;
        }

        private static void Send(NetworkStream stream, string mn, string qn, string cn, List<string> pairs)
        {
            var pkgPairs = new Dictionary<string, string> { { "MN", mn }, { "QN", qn }, { "CN", cn } };
            foreach (var pair in pairs)
            {
                var keyValue = pair.Split(new[] { '=' }, 2);
                pkgPairs[keyValue[0]] = keyValue.Length > 1 ? keyValue[1] : string.Empty;
            }
            var pkg = PkgFac.GetPkgStr(pkgPairs);
            var bytes = Encoding.ASCII.GetBytes(pkg);
            lock (stream)
                stream.Write(bytes, 0, bytes.Length);
            Console.WriteLine($"sent {pkg.TrimEnd()}");
        }

        private static void Receive(NetworkStream stream, string mn)
        {
            var buffer = new byte[4096];
            var pending = string.Empty;
            int count;
            try
            {
                while ((count = stream.Read(buffer, 0, buffer.Length)) > 0)
                {
                    pending += Encoding.ASCII.GetString(buffer, 0, count);
                    int end;
                    while ((end = pending.IndexOf("\r\n", StringComparison.Ordinal)) >= 0)
                    {
                        var pkg = pending.Substring(0, end);
                        pending = pending.Substring(end + 2);
                        Console.WriteLine($"received {pkg}");
                        var cn = Regex.Match(pkg, "CN=A00([3-9])").Groups[1].Value;
                        if (cn.Length > 0)
                            Send(stream, mn, Regex.Match(pkg, "QN=([^;&]*)").Groups[1].Value, "B00" + cn, new List<string>());
                    }
                }
            }
            catch (Exception)
            {
            }
            Console.WriteLine("connection closed");
            Environment.Exit(0);
        }
    }
}
