using System;
using System.Collections.Generic;
using System.Data;
using System.IO;
using System.Linq;
using System.Threading;
using DbConn;
using Model;
using TelviRen.Stubs;
using Xunit;

namespace TelviRen.Tests
{
    /// <summary>
    /// One SQL Server stand-in with Schema.sql and DbJobs.sql, one TelviRenMng on it and a station
    /// for each job, all started together, so the watcher's first poll (30 s) serves every job.
    /// </summary>
    public sealed class DbFixture : IDisposable
    {
        public readonly TelviRenMng Mng;
        public readonly SqlServerDb Db;
        /// <summary>
        /// Commands the manager raises through SprayCtrlCmdTriggered; the list is locked both when
        /// the handler adds to it and when a test checks its contents.
        /// </summary>
        public readonly List<RemoteCmdModel> SprayCmds = new List<RemoteCmdModel>();
        /// <summary>
        /// Keyed by MN; each Station is registered with Mng as it is built, so packets the manager
        /// sends for that MN arrive on the station's client socket.
        /// </summary>
        public readonly Dictionary<string, Station> Stations = new Dictionary<string, Station>();

        public DbFixture()
        {
            var dir = AppDomain.CurrentDomain.BaseDirectory;
            // Port 0 is passed in, and the port that both connections use is taken from
            // server.Port.
            var server = new SqlServerStub(0, new[] { Path.Combine(dir, "Schema.sql"), Path.Combine(dir, "DbJobs.sql") });
            var port = server.Port.ToString();
            // A separate connection that the tests use only to read what the manager wrote.
            Db = new SqlServerDb("127.0.0.1", port, "sa", "pwd", "TelviRen");
            // Same database as Db; the web service address is loopback port 1, where nothing in
            // this fixture listens.
            Mng = new TelviRenMng("127.0.0.1", port, "sa", "pwd", "TelviRen", "Dust", "http://127.0.0.1:1/RemoteCmdService.asmx");
            Mng.SprayCtrlCmdTriggered += cmd => { lock (SprayCmds) SprayCmds.Add(cmd); };
            foreach (var mn in new[] { "ST01", "ST02", "ST03", "ST04", "ST05", "ST06", "ST07", "ST08" })
                Stations.Add(mn, new Station(Mng, mn));
        }

        public DataRowCollection Rows(string sql)
        {
            // Tables[0] is the first result set; callers index [0] for its first row, which throws
            // when the query returned no rows.
            return Db.Query(sql).Tables[0].Rows;
        }

        /// <summary>
        /// Waits up to 10 s for the first row of the query to hold the value in the column.
        /// </summary>
        public string WaitFor(string sql, string column, string value)
        {
            var actual = string.Empty;
            // Up to 20 reads: the first at once, then one every 500 ms, about 9.5 s of waiting in
            // all. The last value read is returned even when it never matched, so the caller's
            // assert shows what the row held.
            for (var i = 0; i < 20 && actual != value; i++)
            {
                Thread.Sleep(i == 0 ? 0 : 500);
                actual = Rows(sql)[0][column].ToString();
            }
            return actual;
        }

        public void Dispose()
        {
            Mng.StopTelviRen();
            foreach (var station in Stations.Values)
                station.Dispose();
        }
    }

    public class DbJobsTests : IClassFixture<DbFixture>
    {
        private readonly DbFixture _db;

        public DbJobsTests(DbFixture db)
        {
            _db = db;
        }

        /// <summary>
        /// Fails the test when no whole packet comes in time; the 60 s default leaves room for the
        /// jobs' first poll.
        /// </summary>
        private Dictionary<string, string> Next(string mn, int timeoutMs = 60000)
        {
            var packet = _db.Stations[mn].ReadPacket(timeoutMs);
            Assert.NotNull(packet);
            return Station.Pairs(packet);
        }

        private List<Dictionary<string, string>> Next(string mn, int count, int timeoutMs)
        {
            // May return fewer than count packets when the time runs out; callers then fail on
            // their own asserts rather than here.
            return _db.Stations[mn].ReadPackets(count, timeoutMs).Select(Station.Pairs).ToList();
        }

        [Fact]
        public void EveryPacketIsLogged()
        {
            // A good B003 answer, the same answer with a wrong CRC, a command to ST01 and a
            // command to NOPE, which has no station: ST01 is expected to get three log rows and
            // NOPE one.
            _db.Mng.ExecData("ST01", Station.Packet("ST01", "B003"));
            var bad = Station.Packet("ST01", "B003");
            // Cutting the last six characters removes the four CRC digits and the CRLF, and "0000"
            // goes where the CRC was, so the CRC no longer matches the text.
            _db.Mng.ExecData("ST01", bad.Substring(0, bad.Length - 6) + "0000\r\n");
            _db.Mng.SendPkgToDestination(Station.Packet("ST01", "A009"), "ST01", string.Empty);
            _db.Mng.SendPkgToDestination(Station.Packet("NOPE", "A009"), "NOPE", string.Empty);

            var types = _db.Rows("SELECT Ctype FROM dbo.GTLog WHERE Did = 'ST01'").Cast<DataRow>().Select(r => r[0].ToString());
            // Sorted, because only which types appear is checked, not the order in which they were
            // written.
            Assert.Equal(new[] { "0", "1", "3" }, types.OrderBy(t => t));
            Assert.Equal("2", _db.Rows("SELECT Ctype FROM dbo.GTLog WHERE Did = 'NOPE'")[0][0].ToString());
        }

        [Fact]
        public void RatioReportsUpdateTheSettingsOnlyWhenComplete()
        {
            // A complete A001 report is expected to be answered B001 and stored. KG, KR, KH and KL
            // go to GRatio, SRatio, RandomH and RandomL, and CMD_PM goes to ESwitch; they read
            // back as "1.2", "0.8", "5", "1", "1".
            _db.Mng.ExecData("ST02", Station.Packet("ST02", "A001", "KG=1.20", "KR=0.80", "KH=5.00", "KL=1.00", "CMD_PM=1"));
            Assert.Equal("B001", Next("ST02", 5000)["CN"]);
            var ratio = _db.Rows("SELECT * FROM dbo.GRatio WHERE Did = 'ST02'")[0];
            Assert.Equal(new[] { "1.2", "0.8", "5", "1", "1" }, new[] { "GRatio", "SRatio", "RandomH", "RandomL", "ESwitch" }.Select(c => ratio[c].ToString()));

            // The same report without CMD_PM is still answered B001 but leaves GRatio at 1.2, not
            // 9.
            _db.Mng.ExecData("ST02", Station.Packet("ST02", "A001", "KG=9.00", "KR=9.00", "KH=9.00", "KL=9.00"));
            Assert.Equal("B001", Next("ST02", 5000)["CN"]);
            Assert.Equal("1.2", _db.Rows("SELECT GRatio FROM dbo.GRatio WHERE Did = 'ST02'")[0][0].ToString());

            // A002 with every gas pair and CMD_GAS=1; the assert samples seven GRatioGas columns,
            // e.g. KRNO2=2.4 lands in NO2SRatio and KHGAS=6 in RandomH.
            _db.Mng.ExecData("ST02", Station.Packet("ST02", "A002", "KGO3=2.1", "KRO3=2.2", "KGNO2=2.3", "KRNO2=2.4", "KGSO2=2.5", "KRSO2=2.6", "KGCO=2.7", "KRCO=2.8", "KHGAS=6", "KLGAS=0.5", "CMD_GAS=1"));
            Assert.Equal("B002", Next("ST02", 5000)["CN"]);
            var gas = _db.Rows("SELECT * FROM dbo.GRatioGas WHERE Did = 'ST02'")[0];
            Assert.Equal(new[] { "2.1", "2.4", "2.7", "2.8", "6", "0.5", "1" }, new[] { "O3GRatio", "NO2SRatio", "COGRatio", "COSRatio", "RandomH", "RandomL", "ESwitch" }.Select(c => gas[c].ToString()));
        }

        [Fact]
        public void HeartbeatSendsTheLatestReadings()
        {
            // A heartbeat is expected to be answered B000 and then followed by ST03's newest
            // particle readings as A003 and its newest gas readings as A006. DT carries the
            // readings' hour, 2026121312.
            _db.Mng.ExecData("ST03", Station.Packet("ST03", "A000"));
            Assert.Equal("B000", Next("ST03", 10000)["CN"]);
            var particles = Next("ST03", 10000);
            Assert.Equal("A003", particles["CN"]);
            Assert.Equal("20.50", particles["GKD10"]);
            Assert.Equal("12.25", particles["GKD2.5"]);
            Assert.Equal("2026121312", particles["DT"]);
            var gases = Next("ST03", 15000);
            Assert.Equal("A006", gases["CN"]);
            Assert.Equal("0.125", gases["GKDSO2"]);
        }

        [Fact]
        public void HourlyReadingsGoOutAndAreMarked()
        {
            // Nothing is sent to ST04 first: the hourly job is expected to push its readings
            // unprompted, particles as A003 and then gases as A006 within 15 s.
            var particles = Next("ST04");
            Assert.Equal("A003", particles["CN"]);
            Assert.Equal("45.68", particles["GKD10"]);
            Assert.Equal("30.10", particles["GKD2.5"]);
            Assert.Equal("2026121312", particles["DT"]);
            var gases = Next("ST04", 15000);
            Assert.Equal("A006", gases["CN"]);
            Assert.Equal("0.046", gases["GKDSO2"]);
            Assert.Equal("0.250", gases["GKDNO2"]);
            // After the sends, no ST04 row in GTransData may still have IsExec = 0.
            Assert.Empty(_db.Rows("SELECT * FROM dbo.GTransData WHERE Did = 'ST04' AND IsExec = 0"));
        }

        [Fact]
        public void SegmentedAndCalibrationReadingsGoOut()
        {
            // Four packets are expected within 75 s: two A010 calibration packets (one with PM10,
            // one with PM25), one A003 and one A006. Order counts within each kind: PM10 33.30
            // before PM25 22.20, and A003 before A006. The calibration DT carries minutes,
            // 202612131205.
            var packets = Next("ST05", 4, 75000);
            var calibration = packets.Where(p => p["CN"] == "A010").ToList();
            Assert.Equal(new[] { "33.30", "22.20" }, calibration.Select(p => p.ContainsKey("PM10") ? p["PM10"] : p["PM25"]));
            Assert.All(calibration, p => Assert.Equal("202612131205", p["DT"]));
            var segments = packets.Where(p => p["CN"] != "A010").ToList();
            Assert.Equal(new[] { "A003", "A006" }, segments.Select(p => p["CN"]));
            Assert.Equal("11.00", segments[0]["GKD10"]);
            Assert.Equal("0.100", segments[1]["GKDSO2"]);
            Assert.Empty(_db.Rows("SELECT * FROM dbo.GTransData WHERE Did = 'ST05' AND IsExec = 0"));
        }

        [Fact]
        public void RatioSettingsGoOutAndAreReset()
        {
            // The four ratio commands may come in any order, so they are keyed by CN: A004 carries
            // the particle ratios, A005 CMD_PM, A007 the gas ratios and A008 CMD_GAS. ToDictionary
            // also fails the test if a CN comes twice.
            var packets = Next("ST06", 4, 60000).ToDictionary(p => p["CN"]);
            Assert.Equal(new[] { "A004", "A005", "A007", "A008" }, packets.Keys.OrderBy(k => k));
            Assert.Equal(new[] { "1.50", "0.50", "4.00", "1.00" }, new[] { "KG", "KR", "KH", "KL" }.Select(k => packets["A004"][k]));
            Assert.Equal("1", packets["A005"]["CMD_PM"]);
            Assert.Equal(new[] { "1.10", "1.80", "5.00", "0.50" }, new[] { "KGO3", "KRCO", "KHGAS", "KLGAS" }.Select(k => packets["A007"][k]));
            Assert.Equal("1", packets["A008"]["CMD_GAS"]);
            // WaitFor polls, because the reset need not have happened yet when the last packet
            // arrives.
            Assert.Equal("0", _db.WaitFor("SELECT IsExec FROM dbo.GRatio WHERE Did = 'ST06'", "IsExec", "0"));
            Assert.Equal("0", _db.WaitFor("SELECT IsExec FROM dbo.GRatioGas WHERE Did = 'ST06'", "IsExec", "0"));
        }

        [Fact]
        public void RemoteCommandsAreSentOrHandedOn()
        {
            // Of ST07's commands, T701 is expected to go out as A009 with CMD_WATER=1 and be
            // marked ExeStat 1. T702 is expected to be raised through SprayCtrlCmdTriggered
            // instead of being sent.
            var water = Next("ST07");
            Assert.Equal("A009", water["CN"]);
            Assert.Equal("1", water["CMD_WATER"]);
            Assert.Equal("1", _db.WaitFor("SELECT ExeStat FROM dbo.T_Dust_RemoteCmd WHERE TID = 'T701'", "ExeStat", "1"));
            // SpinUntil only waits: after 5 s it returns false and the assert below fails instead.
            // Distinct lets the event be raised for T702 more than once.
            SpinWait.SpinUntil(() => _db.SprayCmds.Count > 0, 5000);
            lock (_db.SprayCmds)
                Assert.Equal(new[] { "T702" }, _db.SprayCmds.Select(c => c.Tid).Distinct());

            // The test then does what a spray handler would do; ExeResult is expected to read "1"
            // and ExeResultDetail to keep the text with its apostrophe.
            _db.Mng.UpdateCmdExeStatus("T702", 1);
            _db.Mng.UpdateCmdExeResult("T702", "it's done");
            var cmd = _db.Rows("SELECT * FROM dbo.T_Dust_RemoteCmd WHERE TID = 'T702'")[0];
            Assert.Equal(new[] { "1", "1", "it's done" }, new[] { "ExeStat", "ExeResult", "ExeResultDetail" }.Select(c => cmd[c].ToString()));
        }

        [Fact]
        public void AnsweredCommandIsMarkedSent()
        {
            // ST08's job is expected to send A004 first; the station's B004 answer should mark it
            // sent before A005 follows.
            Assert.Equal("A004", Next("ST08")["CN"]);
            _db.Mng.ExecData("ST08", Station.Packet("ST08", "B004"));
            Assert.Equal("A005", Next("ST08", 10000)["CN"]);
            lock (_db.Mng.SendPkgList)
            {
                // Entries are looked up by the lower-case MN "st08", and ToDictionary requires one
                // entry per CN. A004 was answered and A005 was not, so only A004 counts as sent.
                var sent = _db.Mng.SendPkgList.Where(p => p.Mn == "st08").ToDictionary(p => p.Cn, p => p.IsSendSuccess);
                Assert.True(sent["A004"]);
                Assert.False(sent["A005"]);
            }
        }
    }
}
