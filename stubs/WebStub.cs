// Stand-in for the RemoteCmdService SOAP web service (/RemoteCmdService.asmx: GetRemoteCmdList,
// UpdateCMDStatus) and for the HTTP command API (GET /cmd, POST /reply and /result), on
// 127.0.0.1:PORT. It serves the commands of a JSON file, keeps what it is told of them and prints
// every call.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using Model;
using Newtonsoft.Json;

namespace TelviRen.Stubs
{
    public class WebStub
    {
        private static readonly XNamespace Soap = "http://schemas.xmlsoap.org/soap/envelope/";
        private static readonly XNamespace Tempuri = "http://tempuri.org/";

        public class Commands
        {
            public List<SiteCmdModel> SiteCmds = new List<SiteCmdModel>();
            public List<RemoteCmdModel> RemoteCmds = new List<RemoteCmdModel>();
        }

        private readonly Commands _commands;

        /// <summary>
        /// Site command TID to its exeStat and exeResult.
        /// </summary>
        public readonly Dictionary<string, string[]> SiteStatus = new Dictionary<string, string[]>();

        public readonly HashSet<string> Replied = new HashSet<string>();

        /// <summary>
        /// Remote command id to its exertn.
        /// </summary>
        public readonly Dictionary<string, string> Results = new Dictionary<string, string>();

        public WebStub(int port, string commandsPath)
        {
            _commands = JsonConvert.DeserializeObject<Commands>(File.ReadAllText(commandsPath));
            var listener = new HttpListener();
            listener.Prefixes.Add($"http://127.0.0.1:{port}/");
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    var context = listener.GetContext();
                    new Thread(() => Serve(context)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public static int Run(int port, string commandsPath)
        {
            new WebStub(port, commandsPath);
            Console.WriteLine($"Web service stand-in on http://127.0.0.1:{port}/");
            Thread.Sleep(Timeout.Infinite);
            return 0;
        }

        private void Serve(HttpListenerContext context)
        {
            string body;
            using (var reader = new StreamReader(context.Request.InputStream, Encoding.UTF8))
                body = reader.ReadToEnd();
            var path = context.Request.Url.AbsolutePath;
            var answer = "true";
            var contentType = "text/plain";
            lock (this)
            {
                if (path == "/RemoteCmdService.asmx")
                {
                    var operation = (context.Request.Headers["SOAPAction"] ?? string.Empty).Trim('"').Replace(Tempuri.NamespaceName, string.Empty);
                    var args = XDocument.Parse(body).Descendants(Tempuri + operation).Elements().ToDictionary(e => e.Name.LocalName, e => e.Value);
                    Console.WriteLine($"{operation}({string.Join(", ", args.Values)})");
                    if (operation == "UpdateCMDStatus")
                        SiteStatus[args["TID"]] = new[] { args["exeStat"], args["exeResult"] };
                    else
                        answer = JsonConvert.SerializeObject(_commands.SiteCmds.Where(c => !SiteStatus.ContainsKey(c.Tid) || SiteStatus[c.Tid][0] != "1"));
                    answer = new XElement(Soap + "Envelope", new XAttribute(XNamespace.Xmlns + "soap", Soap),
                        new XElement(Soap + "Body", new XElement(Tempuri + (operation + "Response"), new XElement(Tempuri + (operation + "Result"), answer)))).ToString();
                    contentType = "text/xml; charset=utf-8";
                }
                else
                {
                    var form = body.Split('&').Where(p => p.Contains("=")).ToDictionary(p => Unescape(p.Split('=')[0]), p => Unescape(p.Split('=')[1]));
                    Console.WriteLine($"{context.Request.HttpMethod} {path} {body}");
                    if (path == "/cmd")
                        answer = JsonConvert.SerializeObject(_commands.RemoteCmds.Where(c => !Replied.Contains(c.Tid)));
                    else if (path == "/reply")
                        Replied.Add(form["CommandId"]);
                    else if (path == "/result")
                        Results[form["CommandId"]] = form["exertn"];
                    else
                        context.Response.StatusCode = 404;
                }
            }
            var bytes = Encoding.UTF8.GetBytes(answer);
            context.Response.ContentType = contentType;
            context.Response.OutputStream.Write(bytes, 0, bytes.Length);
            context.Response.Close();
        }

        private static string Unescape(string text)
        {
            return Uri.UnescapeDataString(text.Replace('+', ' '));
        }
    }
}
