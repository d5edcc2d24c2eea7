using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Threading;
using Common;
using DbConn;
using Model;
using Newtonsoft.Json;

namespace TelviRen
{
    /// <summary>
    /// Polls every 30 s for what waits to be sent: readings, ratio settings and remote commands
    /// from the database, or remote commands from the command API. Each event is raised only when
    /// rows were found. It marks nothing: TelviRenMng does.
    /// </summary>
    public class PrirezaCmdWatcher
    {
        /// <summary>
        /// The key is the Did column, and each list holds that station's rows with IsExec = 0.
        /// </summary>
        public delegate void GkdCmdRefreshed(Dictionary<string, List<ZzGkdModel>> cmdDic);

        public event GkdCmdRefreshed GkdCmdRefreshedEvent;

        public delegate void RatioCmdRefreshed(List<ZzRatioModel> ratioCmdList);

        public event RatioCmdRefreshed RatioCmdRefreshedEvent;

        public delegate void GkdGasCmdRefreshed(List<ZzGasRatioModel> gasRatioCmdList);

        public event GkdGasCmdRefreshed GkdGasCmdRefreshedEvent;

        public delegate void RemoteCmdRefreshed(List<RemoteCmdModel> cmdList);

        public event RemoteCmdRefreshed RemoteCmdRefreshedEvent;

        private readonly SqlServerDb _dataDb;
        private readonly string _dbTableName;
        private readonly string _cmdApiUrl;
        private readonly string _cmdReplyUrl;

        public PrirezaCmdWatcher(string dbIp, string dbPort, string dbUserName, string dbPwd, string dbName, string dbTableName)
        {
            _dataDb = new SqlServerDb(dbIp, dbPort, dbUserName, dbPwd, dbName);
            _dbTableName = dbTableName;
            // Polling starts here, but the first poll comes only after 30 s, so handlers attached
            // right after construction miss nothing.
            StartPolling(PollDb);
        }

        public PrirezaCmdWatcher(string cmdApiUrl, string cmdReplyUrl)
        {
            _cmdApiUrl = cmdApiUrl;
            _cmdReplyUrl = cmdReplyUrl;
            StartPolling(PollApi);
        }

        private static void StartPolling(Action poll)
        {
            new Thread(() =>
            {
                while (true)
                {
                    // The wait comes before each poll, so rounds are 30 s plus the poll's own time
                    // apart.
                    Thread.Sleep(30000);
                    try
                    {
                        // An exception ends the round at that point. Queries and events after it
                        // are skipped until the next round.
                        poll();
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine($"Command poll failed: {exception.Message}");
                    }
                }
            }) { IsBackground = true }.Start();
        }

        private IEnumerable<DataRow> QueryRows(string sql)
        {
            var dataSet = _dataDb.Query(sql);
            // Query returns null on any failure. Throwing here keeps a failed query from looking
            // like an empty result.
            if (dataSet == null)
                throw new DataException("query failed: " + sql);
            return dataSet.Tables.Count > 0 ? dataSet.Tables[0].AsEnumerable() : Enumerable.Empty<DataRow>();
        }

        private void PollDb()
        {
            var gkdDic = QueryRows("SELECT * FROM dbo.GTransData WHERE IsExec = 0")
                .GroupBy(r => r["Did"].ToString())
                .ToDictionary(g => g.Key, g => g.Select(r => new ZzGkdModel
                {
                    Uid = Guid.Parse(r["ID"].ToString()),
                    GkdParam = r["ParamCode"].ToString(),
                    GkdValue = Convert.ToDouble(r["DsValue"]),
                    GkdTime = Convert.ToDateTime(r["DTime"]),
                    Interval = Convert.ToInt32(r["Interval"]),
                    GkdParamType = Convert.ToInt32(r["ParamType"]),
                    ExecIndex = Convert.ToInt32(r["ExecIndex"]),
                    StationType = Convert.ToInt32(r["StationType"])
                }).ToList());
            if (gkdDic.Count > 0)
                GkdCmdRefreshedEvent?.Invoke(gkdDic);

            var ratioList = QueryRows("SELECT * FROM dbo.GRatio WHERE IsExec = 1").Select(r => new ZzRatioModel
            {
                Id = r["ID"].ToString(),
                Mn = r["Did"].ToString(),
                Gratio = Convert.ToDouble(r["GRatio"]),
                Sratio = Convert.ToDouble(r["SRatio"]),
                RandomH = Convert.ToDouble(r["RandomH"]),
                RandomL = Convert.ToDouble(r["RandomL"]),
                EnableSw = Convert.ToInt32(r["ESwitch"])
            }).ToList();
            if (ratioList.Count > 0)
                RatioCmdRefreshedEvent?.Invoke(ratioList);

            var gasRatioList = QueryRows("SELECT * FROM dbo.GRatioGas WHERE IsExec = 1").Select(r => new ZzGasRatioModel
            {
                Id = r["ID"].ToString(),
                Mn = r["Did"].ToString(),
                O3GRatio = Convert.ToDouble(r["O3GRatio"]),
                O3SRatio = Convert.ToDouble(r["O3SRatio"]),
                No2GRatio = Convert.ToDouble(r["NO2GRatio"]),
                No2SRatio = Convert.ToDouble(r["NO2SRatio"]),
                So2GRatio = Convert.ToDouble(r["SO2GRatio"]),
                So2SRatio = Convert.ToDouble(r["SO2SRatio"]),
                CogRatio = Convert.ToDouble(r["COGRatio"]),
                CosRatio = Convert.ToDouble(r["COSRatio"]),
                RandomH = Convert.ToDouble(r["RandomH"]),
                RandomL = Convert.ToDouble(r["RandomL"]),
                EnableSw = Convert.ToInt32(r["ESwitch"])
            }).ToList();
            if (gasRatioList.Count > 0)
                GkdGasCmdRefreshedEvent?.Invoke(gasRatioList);

            // The table name is built from the constructor argument, e.g. "Site" gives
            // dbo.T_Site_RemoteCmd.
            var cmdList = QueryRows($"SELECT * FROM dbo.T_{_dbTableName}_RemoteCmd WHERE ExeStat = 0").Select(r => new RemoteCmdModel
            {
                Tid = r["TID"].ToString(),
                StaMn = r["MN"].ToString(),
                CmdType = r["CmdType"].ToString(),
                ExeStatDetail = r["ExeStatDetail"].ToString()
            }).ToList();
            if (cmdList.Count > 0)
                RemoteCmdRefreshedEvent?.Invoke(cmdList);
        }

        private void PollApi()
        {
            // .Result blocks this polling thread until the GET completes. An answer that is not a
            // JSON list throws and ends the round.
            var cmdList = JsonConvert.DeserializeObject<List<RemoteCmdModel>>(HttpHelper.SendGet(_cmdApiUrl, 30).Result);
            if (cmdList == null || cmdList.Count == 0)
                return;
            // Handlers run before any reply is sent. Each command is then replied to one by one,
            // and a reply that fails throws from Wait, so the rest of the list gets no reply this
            // round.
            RemoteCmdRefreshedEvent?.Invoke(cmdList);
            foreach (var cmd in cmdList)
                HttpHelper.SendPostWithParams(_cmdReplyUrl, new Dictionary<string, string> { { "CommandId", cmd.Tid } }, 30).Wait();
        }
    }
}
