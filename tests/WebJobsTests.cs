/*
 * Runs TelviRenMng against WebStub rather than a database. The fixture finds a free port and
 * writes CommandsJson to a temporary file for the stub to serve. It then builds the manager on the
 * stub's /cmd, /reply, /result and SOAP addresses and registers stations WS01 and WS02. The
 * manager's jobs fetch site commands over SOAP and remote commands from /cmd and report back to
 * the stub, which records what it is told in SiteStatus, Replied and Results. Tests read those
 * collections while holding the stub itself as the lock, the same lock the stub takes while
 * serving a call.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using Model;
using TelviRen.Stubs;
using Xunit;

namespace TelviRen.Tests
{
    /// <summary>
    /// The web service and command API stand-in on a free port, a TelviRenMng on its API
    /// constructor and the stations WS01 (site commands) and WS02 (remote commands).
    /// </summary>
    public sealed class WebFixture : IDisposable
    {
        /// <summary>
        /// S1 is for WS01, which has a station; S2 is for WS09, which has none. R1 (CmdType 4000)
        /// is expected to reach WS02 as A009 with CMD_WATER taken from its ExeStatDetail. R2
        /// (CmdType 1) is expected to be raised through SprayCtrlCmdTriggered.
        /// </summary>
        private const string CommandsJson = @"{
  ""SiteCmds"": [ { ""Tid"": ""S1"", ""StaMn"": ""WS01"", ""CmdContent"": ""site command 1\r\n"" },
                  { ""Tid"": ""S2"", ""StaMn"": ""WS09"", ""CmdContent"": ""site command 2\r\n"" } ],
  ""RemoteCmds"": [ { ""Tid"": ""R1"", ""StaMn"": ""WS02"", ""CmdType"": ""4000"", ""ExeStatDetail"": ""2"" },
                    { ""Tid"": ""R2"", ""StaMn"": ""WS02"", ""CmdType"": ""1"", ""ExeStatDetail"": ""open"" } ]
}";

        public readonly WebStub Web;
        public readonly TelviRenMng Mng;
        public readonly Station Site;
        public readonly Station Remote;
        public readonly List<RemoteCmdModel> SprayCmds = new List<RemoteCmdModel>();

        public WebFixture()
        {
            // Binding port 0 and then stopping the listener yields a port number that is free at
            // that moment for the stub to take.
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            var url = $"http://127.0.0.1:{((IPEndPoint)free.LocalEndpoint).Port}/";
            free.Stop();
            var path = Path.GetTempFileName();
            File.WriteAllText(path, CommandsJson);
            Web = new WebStub(new Uri(url).Port, path);
            // The four-argument constructor takes only web addresses: the command list, reply,
            // result and SOAP service.
            Mng = new TelviRenMng(url + "cmd", url + "reply", url + "result", url + "RemoteCmdService.asmx");
            Mng.SprayCtrlCmdTriggered += cmd => { lock (SprayCmds) SprayCmds.Add(cmd); };
            Site = new Station(Mng, "WS01");
            Remote = new Station(Mng, "WS02");
        }

        public void Dispose()
        {
            Mng.StopTelviRen();
            Site.Dispose();
            Remote.Dispose();
        }
    }

    public class WebJobsTests : IClassFixture<WebFixture>
    {
        private readonly WebFixture _web;

        public WebJobsTests(WebFixture web)
        {
            _web = web;
        }

        /// <summary>
        /// Waits up to 5 s for the stub to hold a status for the TID and returns its exeStat and
        /// exeResult, or null when none came.
        /// </summary>
        private string[] Status(string tid)
        {
            SpinWait.SpinUntil(() => { lock (_web.Web) return _web.Web.SiteStatus.ContainsKey(tid); }, 5000);
            lock (_web.Web)
                return _web.Web.SiteStatus.TryGetValue(tid, out var status) ? status : null;
        }

        [Fact]
        public void SiteCommandsReachTheirStationOrAreMarkedUnreachable()
        {
            // 20 s gives the site command job's first poll time to deliver S1.
            Assert.Equal("site command 1\r\n", _web.Site.ReadPacket(20000));
            Assert.Equal(new[] { "1", "0" }, Status("S1"));
            // S2's station WS09 is not connected, so its exeStat is expected to be -1.
            Assert.Equal(new[] { "-1", "0" }, Status("S2"));
        }

        [Fact]
        public void SiteCommandResultsAreRecordedByCn()
        {
            // Expected exeResult per CN: 9011 gives 3 for status 1 and -3 for 0, 9012 gives 4 for
            // 1 and -4 for -1, and 9013 reports nothing.
            _web.Mng.UpdateCmdStatus("T1", "9011", "1");
            _web.Mng.UpdateCmdStatus("T2", "9011", "0");
            _web.Mng.UpdateCmdStatus("T3", "9012", "1");
            _web.Mng.UpdateCmdStatus("T4", "9012", "-1");
            _web.Mng.UpdateCmdStatus("T5", "9013", "1");
            Assert.Equal(new[] { "3", "-3", "4", "-4" }, new[] { "T1", "T2", "T3", "T4" }.Select(t => Status(t)[1]));
            // T5 is checked only after the other four have arrived, which gives it time to show up
            // if it were sent.
            lock (_web.Web)
                Assert.False(_web.Web.SiteStatus.ContainsKey("T5"));
        }

        [Fact]
        public void ApiCommandsAreSentOrHandedOnAndReplied()
        {
            // Up to 90 s for the remote command job's first poll; R1's ExeStatDetail "2" comes out
            // as CMD_WATER=2.
            var packet = _web.Remote.ReadPacket(90000);
            Assert.NotNull(packet);
            var water = Station.Pairs(packet);
            Assert.Equal("A009", water["CN"]);
            Assert.Equal("2", water["CMD_WATER"]);
            // Both commands should be replied to on /reply, whether they were sent to the station
            // or handed on.
            SpinWait.SpinUntil(() => { lock (_web.Web) return _web.Web.Replied.Count == 2; }, 5000);
            lock (_web.Web)
                Assert.Equal(new[] { "R1", "R2" }, _web.Web.Replied.OrderBy(t => t));
            // The send's log write waits for the missing database first.
            SpinWait.SpinUntil(() => { lock (_web.SprayCmds) return _web.SprayCmds.Count > 0; }, 30000);
            // Single: R2 should be raised exactly once, and R1 never.
            lock (_web.SprayCmds)
                Assert.Equal("R2", _web.SprayCmds.Single().Tid);
        }

        [Fact]
        public void RatioReportIsAnsweredWithoutADatabase()
        {
            // WS03 joins only for this test; its A001 report is expected to be answered B001 even
            // though the manager has no database to store it in.
            using (var station = new Station(_web.Mng, "WS03"))
            {
                _web.Mng.ExecData("WS03", Station.Packet("WS03", "A001", "KG=1.20", "KR=0.80", "KH=5.00", "KL=1.00", "CMD_PM=1"));
                Assert.Equal("B001", Station.Pairs(station.ReadPacket(30000))["CN"]);
            }
        }

        [Fact]
        public void ResultIsPostedToTheApi()
        {
            // The stub answers /result with "true", which .Result waits for; the stub keeps exertn
            // under CommandId, so R1 maps to the text sent.
            Assert.Equal("true", _web.Mng.UpdateCmdExeResultByApi("R1", "it's done").Result);
            lock (_web.Web)
                Assert.Equal("it's done", _web.Web.Results["R1"]);
        }
    }
}
