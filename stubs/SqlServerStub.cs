// Stand-in for SQL Server: it listens on 127.0.0.1:PORT and speaks as much of TDS 7.4 as
// System.Data.SqlClient needs (pre-login without TLS, login, SQL batches), over an in-memory
// SQLite database from Mono.Data.Sqlite. Every value comes back as NVARCHAR text. Text columns
// compare without regard to case, as under SQL Server's default collation.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading;
using Mono.Data.Sqlite;

namespace TelviRen.Stubs
{
    public class SqlServerStub
    {
        private const int PacketSize = 4096;
        private readonly SqliteConnection _db = new SqliteConnection("Data Source=:memory:");
        private readonly TcpListener _listener;

        public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

        /// <summary>
        /// Runs the scripts, then serves on the port (0 takes a free one).
        /// </summary>
        public SqlServerStub(int port, IEnumerable<string> scriptPaths)
        {
            _db.Open();
            foreach (var path in scriptPaths)
            {
                using (var cmd = new SqliteCommand(Translate(File.ReadAllText(path)), _db))
                    cmd.ExecuteNonQuery();
            }
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var client = _listener.AcceptTcpClient();
                    new Thread(() => Serve(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static int Run(int port, IEnumerable<string> scriptPaths)
        {
            var server = new SqlServerStub(port, scriptPaths);
            Console.WriteLine($"SQL Server stand-in on 127.0.0.1:{server.Port}");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private static string Translate(string sql)
        {
            Console.WriteLine($"batch: {sql.Trim()}");
            sql = Regex.Replace(sql, @"\bdbo\.", string.Empty, RegexOptions.IgnoreCase);
            return Regex.Replace(sql, @"\b(uniqueidentifier|n?varchar\(\d+\))", "$1 COLLATE NOCASE", RegexOptions.IgnoreCase);
        }

        private void Serve(TcpClient client)
        {
            using (client)
            {
                var stream = client.GetStream();
                try
                {
                    while (true)
                    {
                        var payload = ReadMessage(stream, out var type);
                        if (payload == null)
                            return;
                        // An attention message (0x06) gets no answer here. SQL Server answers it
                        // with a DONE token.
                        if (type == 0x12)
                            Send(stream, PreLogin());
                        else if (type == 0x10)
                            Send(stream, Login());
                        else if (type == 0x01)
                            Send(stream, Batch(payload));
                    }
                }
                catch (IOException)
                {
                }
            }
        }

        private static byte[] ReadMessage(Stream stream, out byte type)
        {
            type = 0;
            var message = new MemoryStream();
            var header = new byte[8];
            do
            {
                if (!ReadFull(stream, header))
                    return null;
                type = header[0];
                var body = new byte[((header[2] << 8) | header[3]) - 8];
                if (!ReadFull(stream, body))
                    return null;
                message.Write(body, 0, body.Length);
            } while ((header[1] & 1) == 0);
            return message.ToArray();
        }

        private static bool ReadFull(Stream stream, byte[] buffer)
        {
            for (var read = 0; read < buffer.Length;)
            {
                var count = stream.Read(buffer, read, buffer.Length - read);
                if (count == 0)
                    return false;
                read += count;
            }
            return true;
        }

        /// <summary>
        /// Sends a tabular result (type 0x04), cut into packets of PacketSize.
        /// </summary>
        private static void Send(Stream stream, byte[] payload)
        {
            var offset = 0;
            byte packetId = 1;
            bool last;
            do
            {
                var size = Math.Min(PacketSize - 8, payload.Length - offset);
                last = offset + size >= payload.Length;
                var packet = new byte[size + 8];
                packet[0] = 0x04;
                packet[1] = (byte)(last ? 1 : 0);
                packet[2] = (byte)(packet.Length >> 8);
                packet[3] = (byte)packet.Length;
                packet[6] = packetId++;
                Array.Copy(payload, offset, packet, 8, size);
                stream.Write(packet, 0, packet.Length);
                offset += size;
            } while (!last);
        }

        private static byte[] PreLogin()
        {
            // Options VERSION, ENCRYPTION (not supported), INSTOPT, THREADID and MARS, then their data.
            var options = new[] { new byte[] { 16, 0, 0, 0, 0, 0 }, new byte[] { 2 }, new byte[] { 0 }, new byte[0], new byte[] { 0 } };
            var head = new MemoryStream();
            var data = new MemoryStream();
            var offset = options.Length * 5 + 1;
            for (var i = 0; i < options.Length; i++)
            {
                head.Write(new[] { (byte)i, (byte)((offset + data.Length) >> 8), (byte)(offset + data.Length), (byte)0, (byte)options[i].Length }, 0, 5);
                data.Write(options[i], 0, options[i].Length);
            }
            head.WriteByte(0xFF);
            data.WriteTo(head);
            return head.ToArray();
        }

        /// <summary>
        /// Any user name and password are accepted, and the database reported is always master. SQL
        /// Server checks the login and switches to the Initial Catalog asked for.
        /// </summary>
        private static byte[] Login()
        {
            var token = new TokenWriter();
            const string program = "TelviRen SQL Server stand-in";
            token.Write((byte)0xAD);
            token.Write((ushort)(1 + 4 + 1 + program.Length * 2 + 4));
            token.Write(new byte[] { 1, 0x74, 0x00, 0x00, 0x04 });
            token.BVarChar(program);
            token.Write(new byte[] { 16, 0, 0, 0 });
            token.EnvChange(1, "master");
            // The packet size is always 4096 here, whatever the login asked for. SQL Server grants
            // the requested size.
            token.EnvChange(4, PacketSize.ToString());
            token.Done(0, 0, 0);
            return token.ToArray();
        }

        private byte[] Batch(byte[] payload)
        {
            var headersLength = BitConverter.ToInt32(payload, 0);
            var sql = Encoding.Unicode.GetString(payload, headersLength, payload.Length - headersLength);
            var token = new TokenWriter();
            try
            {
                lock (_db)
                using (var cmd = new SqliteCommand(Translate(sql), _db))
                using (var reader = cmd.ExecuteReader())
                {
                    if (reader.FieldCount == 0)
                    {
                        token.Done(0x10, 0xC5, reader.RecordsAffected);
                        return token.ToArray();
                    }
                    token.Write((byte)0x81);
                    token.Write((ushort)reader.FieldCount);
                    for (var i = 0; i < reader.FieldCount; i++)
                    {
                        token.Write(0);
                        token.Write((ushort)1);
                        token.Write(new byte[] { 0xE7, 0x40, 0x1F, 0x09, 0x04, 0xD0, 0x00, 0x34 });
                        token.BVarChar(reader.GetName(i));
                    }
                    var rows = 0;
                    while (reader.Read())
                    {
                        token.Write((byte)0xD1);
                        for (var i = 0; i < reader.FieldCount; i++)
                        {
                            var text = Text(reader.GetValue(i));
                            if (text == null)
                            {
                                token.Write((ushort)0xFFFF);
                                continue;
                            }
                            token.Write((ushort)(text.Length * 2));
                            token.Write(Encoding.Unicode.GetBytes(text));
                        }
                        rows++;
                    }
                    token.Done(0x10, 0xC1, rows);
                }
            }
            catch (Exception exception)
            {
                Console.WriteLine($"error: {exception.Message}");
                token = new TokenWriter();
                var message = exception.Message;
                const string server = "stand-in";
                // Every failure goes out as error 50000 with severity 16. SQL Server gives the
                // real error's number and severity.
                token.Write((byte)0xAA);
                token.Write((ushort)(4 + 1 + 1 + 2 + message.Length * 2 + 1 + server.Length * 2 + 1 + 4));
                token.Write(50000);
                token.Write(new byte[] { 1, 16 });
                token.Write((ushort)message.Length);
                token.Write(Encoding.Unicode.GetBytes(message));
                token.BVarChar(server);
                token.BVarChar(string.Empty);
                token.Write(1);
                token.Done(0x02, 0, 0);
            }
            return token.ToArray();
        }

        private static string Text(object value)
        {
            switch (value)
            {
                case DBNull _:
                    return null;
                case DateTime time:
                    return time.ToString("yyyy-MM-dd HH:mm:ss", CultureInfo.InvariantCulture);
                case double number:
                    return number.ToString("R", CultureInfo.InvariantCulture);
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }

        private class TokenWriter : BinaryWriter
        {
            public TokenWriter() : base(new MemoryStream(), Encoding.Unicode)
            {
            }

            public void BVarChar(string text)
            {
                Write((byte)text.Length);
                Write(Encoding.Unicode.GetBytes(text));
            }

            public void EnvChange(byte type, string value)
            {
                Write((byte)0xE3);
                Write((ushort)(1 + 2 * (1 + value.Length * 2)));
                Write(type);
                BVarChar(value);
                BVarChar(value);
            }

            public void Done(ushort status, ushort command, long rows)
            {
                Write((byte)0xFD);
                Write(status);
                Write(command);
                Write(rows);
            }

            public byte[] ToArray()
            {
                return ((MemoryStream)BaseStream).ToArray();
            }
        }
    }
}
