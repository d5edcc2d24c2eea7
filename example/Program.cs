using System;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;

namespace TelviRen.Example
{
    /// <summary>
    /// The socket server that TelviRen expects as its caller: it accepts the stations, hands each
    /// packet to TelviRenMng and prints what TelviRenMng reports.
    /// </summary>
    public static class Program
    {
        public static int Main(string[] args)
        {
            // The db form needs all nine arguments (PORT, db and seven more) and the api form
            // needs six. Any second argument other than db or api gives the usage text.
            if (args.Length < 6 || (args[1] == "db" ? args.Length < 9 : args[1] != "api"))
            {
                Console.WriteLine("usage: TelviRen.Example.exe PORT db DBIP DBPORT USER PWD DBNAME TABLE WSURL");
                Console.WriteLine("       TelviRen.Example.exe PORT api CMDAPIURL REPLYURL RESULTURL WSURL");
                return 1;
            }
            var mng = args[1] == "db"
                ? new TelviRenMng(args[2], args[3], args[4], args[5], args[6], args[7], args[8])
                : new TelviRenMng(args[2], args[3], args[4], args[5]);
            mng.Online += mn => Console.WriteLine($"Online {mn}");
            mng.Offline += mn => Console.WriteLine($"Offline {mn}");
            mng.ConnSocketRemoved += (message, id) => Console.WriteLine($"Removed {id}: {message.TrimEnd()}");
            mng.TransMngError += message => Console.WriteLine($"Error: {message.TrimEnd()}");
            mng.SprayCtrlCmdTriggered += cmd =>
            {
                Console.WriteLine($"Spray command {cmd.Tid} for {cmd.StaMn}: type {cmd.CmdType}, {cmd.ExeStatDetail}");
                // Each spray command gets status 1 right after it is printed. The example does not
                // carry it out.
                mng.UpdateCmdExeStatus(cmd.Tid, 1);
            };

            var listener = new TcpListener(IPAddress.Any, int.Parse(args[0]));
            listener.Start();
            Console.WriteLine($"Listening on port {args[0]}");
            while (true)
            {
                var socket = listener.AcceptSocket();
                // Each connection gets its own background thread, and the accept loop never ends,
                // so Main never returns after this point.
                new Thread(() => Serve(mng, socket)) { IsBackground = true }.Start();
            }
        }

        private static void Serve(TelviRenMng mng, Socket socket)
        {
            var id = socket.RemoteEndPoint.ToString();
            var pending = string.Empty;
            var buffer = new byte[4096];
            try
            {
                int count;
                while ((count = socket.Receive(buffer)) > 0)
                {
                    // One Receive can hold part of a packet or several packets. Whatever follows
                    // the last CRLF waits in pending for the next read. Bytes above 127 decode as
                    // '?'.
                    pending += Encoding.ASCII.GetString(buffer, 0, count);
                    int end;
                    while ((end = pending.IndexOf("\r\n", StringComparison.Ordinal)) >= 0)
                    {
                        // The packet keeps its closing CRLF (end + 2).
                        var packet = pending.Substring(0, end + 2);
                        pending = pending.Substring(end + 2);
                        // MN is the text after "MN=" up to ';' or '&'. It is empty when the packet
                        // has no MN field.
                        var mn = Regex.Match(packet, "MN=([^;&]*)").Groups[1].Value;
                        Console.WriteLine($"{id} sent {packet.TrimEnd()}");
                        Console.WriteLine(mng.UpdateDeviceSockets(id, mn, socket));
                        if (mng.ConnDeviceSockets.TryGetValue(id, out var conn))
                            conn.AccessTime = DateTime.Now;
                        // A packet that fails is only printed, and the connection goes on with the
                        // next one.
                        try
                        {
                            mng.ExecData(mn, packet);
                        }
                        catch (Exception exception)
                        {
                            Console.WriteLine($"{id}: ExecData failed: {exception.Message}");
                        }
                    }
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine($"{id}: {exception.Message}");
            }
            // Runs both when the station closes (Receive gives 0) and after any error on the
            // socket.
            mng.RemoveSocket(id);
        }
    }
}
