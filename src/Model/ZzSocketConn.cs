using System;
using System.Net.Sockets;

namespace Model
{
    /// <summary>
    /// A station's connection: its socket, its MN and when it last sent a packet.
    /// </summary>
    public class ZzSocketConn
    {
        public ZzSocketConn(DateTime accessTime)
        {
            AccessTime = accessTime;
        }

        public Socket Zzsocket { get; set; }

        public string Mn { get; set; }

        public DateTime AccessTime { get; set; }
    }
}
