using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using TelviRen;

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
            mng?.UpdateDeviceSockets(Id, mn, Server);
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

        public void Dispose()
        {
            Client.Close();
            Server.Close();
        }
    }
}
