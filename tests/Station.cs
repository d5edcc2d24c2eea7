using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Text;

namespace TelviRen.Tests
{
    /// <summary>
    /// A station on a loopback socket, joined to a TelviRenMng as a socket server joins it: the
    /// accepted socket is registered under an id with the station's MN.
    /// </summary>
    public sealed class Station : IDisposable
    {
        public readonly Socket Server;
        public readonly TcpClient Client;
        public readonly string Id;
        private readonly StringBuilder _received = new StringBuilder();

        public Station(TelviRenMng mng, string mn)
        {
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            Client = new TcpClient();
            Client.Connect(IPAddress.Loopback, ((IPEndPoint)listener.LocalEndpoint).Port);
            Server = listener.AcceptSocket();
            listener.Stop();
            Id = Server.RemoteEndPoint.ToString();
            mng.UpdateDeviceSockets(Id, mn, Server);
        }

        /// <summary>
        /// Reads until a whole packet has come and returns it, or null when none comes in time.
        /// </summary>
        public string ReadPacket(int timeoutMs = 5000)
        {
            var stream = Client.GetStream();
            var buffer = new byte[4096];
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            while (true)
            {
                var text = _received.ToString();
                var end = text.IndexOf("\r\n", StringComparison.Ordinal);
                if (end >= 0)
                {
                    _received.Remove(0, end + 2);
                    return text.Substring(0, end + 2);
                }
                var left = (int)(deadline - DateTime.Now).TotalMilliseconds;
                if (left <= 0)
                    return null;
                Client.ReceiveTimeout = left;
                try
                {
                    var n = stream.Read(buffer, 0, buffer.Length);
                    if (n == 0)
                        return null;
                    _received.Append(Encoding.ASCII.GetString(buffer, 0, n));
                }
                catch (System.IO.IOException)
                {
                    return null;
                }
            }
        }

        /// <summary>
        /// The packets that come within the time, at most count of them.
        /// </summary>
        public List<string> ReadPackets(int count, int timeoutMs)
        {
            var packets = new List<string>();
            var deadline = DateTime.Now.AddMilliseconds(timeoutMs);
            string packet;
            while (packets.Count < count && (packet = ReadPacket(Math.Max(1, (int)(deadline - DateTime.Now).TotalMilliseconds))) != null)
                packets.Add(packet);
            return packets;
        }

        public static string Packet(string mn, string cn, params string[] pairs)
        {
            var pkgPairs = new Dictionary<string, string> { { "MN", mn }, { "QN", "202612131200" }, { "CN", cn } };
            foreach (var pair in pairs)
                pkgPairs.Add(pair.Split('=')[0], pair.Split('=')[1]);
            return new PrirezaPkgFac().GetPkgStr(pkgPairs);
        }

        /// <summary>
        /// The KEY=VALUE pairs of a packet's body.
        /// </summary>
        public static Dictionary<string, string> Pairs(string packet)
        {
            var body = packet.Substring(6, packet.IndexOf("&&", StringComparison.Ordinal) - 6);
            return body.Split(';').ToDictionary(p => p.Split('=')[0], p => p.Split('=')[1]);
        }

        public void Dispose()
        {
            Client.Close();
            Server.Close();
        }
    }
}
