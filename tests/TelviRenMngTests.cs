/*
 * Checks TelviRenMng's socket and packet handling with no database or web service behind it. Each
 * test builds a fresh manager with NewMng, registers one or two loopback Stations and drives the
 * manager directly. The tests cover routing by MN, CRC checks on incoming packets, matching
 * answers to pending commands, reconnection and packet framing.
 */
using System.Collections.Generic;
using Xunit;

namespace TelviRen.Tests
{
    public class TelviRenMngTests
    {
        // The database and web service are closed local ports: every write fails quietly.
        private static TelviRenMng NewMng()
        {
            return new TelviRenMng("127.0.0.1", "1", "sa", "pwd", "TelviRen", "Dust", "http://127.0.0.1:1/RemoteCmdService.asmx");
        }

        [Fact]
        public void RegisteredStationIsReachableByMnUntilRemoved()
        {
            var mng = NewMng();
            var online = new List<string>();
            var offline = new List<string>();
            // Online and Offline hand over the MN; registering the station is expected to raise
            // Online once.
            mng.Online += online.Add;
            mng.Offline += offline.Add;
            using (var station = new Station(mng, "ST01"))
            {
                Assert.Equal(new[] { "ST01" }, online);
                var count = 0;
                // The lower-case "st01" still reaches ST01. The call returns 1 and sets count to
                // 7, the bytes in "hello\r\n": five letters plus CR and LF. An MN with no socket
                // gives -1.
                Assert.Equal(1, mng.SendPkgToDevice("hello\r\n", "st01", ref count));
                Assert.Equal(7, count);
                Assert.Equal("hello\r\n", station.ReadPacket());
                Assert.Equal(-1, mng.SendPkgToDevice("hello\r\n", "ST02", ref count));

                // After RemoveSocket by the station's id, Offline is expected with its MN, and the
                // MN can no longer be reached.
                mng.RemoveSocket(station.Id);
                Assert.Equal(new[] { "ST01" }, offline);
                Assert.Equal(-1, mng.SendPkgToDevice("hello\r\n", "ST01", ref count));
            }
        }

        [Fact]
        public void HeartbeatIsAnsweredAndBadCrcIsNot()
        {
            var mng = NewMng();
            using (var station = new Station(mng, "ST01"))
            {
                var fac = new PrirezaPkgFac();
                var good = Station.Packet("ST01", "A000");
                // Length - 6 drops the four CRC digits and the CRLF, and "0000" replaces the CRC,
                // so the manager should send nothing back within 1.5 s.
                var bad = good.Substring(0, good.Length - 6) + "0000\r\n";
                mng.ExecData("ST01", bad);
                Assert.Null(station.ReadPacket(1500));

                mng.ExecData("ST01", good);
                var answer = station.ReadPacket();
                Assert.NotNull(answer);
                Assert.Contains("MN=ST01;", answer);
                Assert.Contains(";CN=B000&&", answer);
                // The answer's CRC is GetStrCrc of everything before its last six characters,
                // written as four upper-case hex digits.
                Assert.Equal(fac.GetStrCrc(answer.Substring(0, answer.Length - 6)).ToString("X4"), answer.Substring(answer.Length - 6, 4));
            }
        }

        [Fact]
        public void EachAnswerMarksOnePendingCommand()
        {
            var mng = NewMng();
            using (new Station(mng, "ST01"))
            {
                var a004 = Station.Packet("ST01", "A004");
                // The same A004 is sent twice, so there are two pending entries; each of the two
                // B004 answers is expected to mark one of them.
                mng.SendPkgToDestination(a004, "ST01", "A004");
                mng.SendPkgToDestination(a004, "ST01", "A004");
                mng.ExecData("ST01", Station.Packet("ST01", "B004"));
                mng.ExecData("ST01", Station.Packet("ST01", "B004"));
                Assert.Equal(2, mng.SendPkgList.Count);
                Assert.All(mng.SendPkgList, p => Assert.True(p.IsSendSuccess));
            }
        }

        [Fact]
        public void ReconnectedStationKeepsOnlyItsNewConnection()
        {
            var mng = NewMng();
            var removed = new List<string>();
            mng.ConnSocketRemoved += (message, id) => removed.Add(id);
            // Both stations report MN ST01, and 'again' is registered a second time under the same
            // id. Only its socket should remain, and ConnSocketRemoved should name the old id
            // exactly once.
            using (var old = new Station(mng, "ST01"))
            using (var again = new Station(mng, "ST01"))
            {
                mng.UpdateDeviceSockets(again.Id, "ST01", again.Server);
                Assert.Equal(new[] { again.Id }, mng.ConnDeviceSockets.Keys);
                Assert.Equal(new[] { old.Id }, removed);
                var count = 0;
                mng.SendPkgToDevice("hello\r\n", "ST01", ref count);
                Assert.Equal("hello\r\n", again.ReadPacket());
            }
        }

        [Fact]
        public void PacketsCarryLengthAndCrc()
        {
            var fac = new PrirezaPkgFac();
            var pkg = Station.Packet("ST01", "B000");
            // The four digits after ## give the length of the text from MN through &&: the pairs
            // take 8 + 16 + 7 characters and && adds 2, making 33, written 0033.
            Assert.Equal("##0033MN=ST01;QN=202612131200;CN=B000&&BA41\r\n", pkg);

            // ReCalCrc on a packet whose QN changed keeps everything up to && and appends the CRC
            // of that new text, which differs from the old BA41.
            var restamped = fac.ReCalCrc(pkg.Replace("202612131200", "202612131201"));
            Assert.Equal("##0033MN=ST01;QN=202612131201;CN=B000&&", restamped.Substring(0, restamped.Length - 6));
            Assert.Equal(fac.GetStrCrc("##0033MN=ST01;QN=202612131201;CN=B000&&").ToString("X4") + "\r\n", restamped.Substring(restamped.Length - 6));
            Assert.NotEqual("BA41", restamped.Substring(restamped.Length - 6, 4));
        }
    }
}
