/*
 * Connects stations that hold TCP sockets to command sources and to a SQL Server store. The
 * command sources are a database or HTTP watcher and a site-command web service. Open sockets live
 * in ConnDeviceSockets under a connection id, each tagged with the station MN, and every outgoing
 * packet finds its socket by MN without regard to case. Command refresh events are turned into
 * key/value packages by PrirezaPkgFac and written to the socket. Packages sent with a command code
 * are tracked in SendPkgList until ExecData sees the matching B-code reply, and a five-minute
 * timer resends unacknowledged ones at most three times. Incoming packets are CRC-checked, logged
 * to GTLog and dispatched on their CN value, while a two-minute sweep closes connections silent
 * for more than two minutes and raises Offline.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Data;
using System.Globalization;
using System.Linq;
using System.Net.Sockets;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Timers;
using Common;
using DbConn;
using Model;
using Timer = System.Timers.Timer;

namespace TelviRen
{
    /// <summary>
    /// One instance serves every connected station. Its public methods are called from outside with
    /// a connection id or MN, and its events report connection changes, errors and spray commands
    /// back to the host.
    /// </summary>
    public class TelviRenMng
    {

        #region Event

        /// <summary>
        /// The first argument is a readable status text. The second is the connection id used as
        /// the key in ConnDeviceSockets, not the MN.
        /// </summary>
        public delegate void ConnSocketRemove(string operationResultStr, string remoteEndPoint);

        /// <summary>
        /// Raised on forced replacement, explicit removal and idle timeout. In the replacement
        /// paths it is raised from a finally block, so it fires even when closing the old socket
        /// throws.
        /// </summary>
        public event ConnSocketRemove ConnSocketRemoved;

        public delegate void TransMngException(string exMessage);

        /// <summary>
        /// Carries every text passed to ErrorMsg. With no subscriber, those texts are dropped.
        /// </summary>
        public event TransMngException TransMngError;

        public delegate void DeviceOnline(string mn);

        /// <summary>
        /// Raised with the MN when a new connection id is added. Each sweep also raises it for
        /// every connection still inside the idle window, so subscribers receive it repeatedly for
        /// the same station.
        /// </summary>
        public event DeviceOnline Online;

        public delegate void DeviceOffline(string mn);

        /// <summary>
        /// Raised with the MN captured before the entry was removed, both on RemoveSocket and on
        /// idle timeout.
        /// </summary>
        public event DeviceOffline Offline;

        public delegate void SprayCtrlCmd(RemoteCmdModel spCmd);

        /// <summary>
        /// Raised from SendRemoteCmd for remote commands of type "0", "1", "2" and "6003". Those
        /// commands are passed on unchanged and are not sent to a station by this class.
        /// </summary>
        public event SprayCtrlCmd SprayCtrlCmdTriggered;

        #endregion

        #region Fields

        //设备所连接的客户端Socket对象
        public ConcurrentDictionary<string, ZzSocketConn> ConnDeviceSockets;
        //已发送的指令记录缓存
        public List<ZzCmdSendStatusModel> SendPkgList;

        /// <summary>
        /// Only the database constructor creates this timer. The API constructor sweeps from a
        /// background thread instead, which is why StopTelviRen stops it with a null check.
        /// </summary>
        private readonly Timer _cleanConnTimer;
        /// <summary>
        /// Both constructors start it. Its handler stops and restarts it, so a slow pass over
        /// SendPkgList never overlaps the next one.
        /// </summary>
        private readonly Timer _reSendCmdTimer;

        #endregion

        #region Fac

        public PrirezaPkgFac PkgFac;
        /// <summary>
        /// Source of the four command refresh events. It is built from database settings or from
        /// API URLs depending on the constructor.
        /// </summary>
        private readonly PrirezaCmdWatcher _cmdWatcher;
        /// <summary>
        /// Assigned only by the database constructor. In API mode every `_dataDb?.Update` call in
        /// this class does nothing.
        /// </summary>
        private readonly SqlServerDb _dataDb;
        /// <summary>
        /// These five connection settings also open a fresh SqlServerDb for each log row and for
        /// each IsExec update on GTransData.
        /// </summary>
        private readonly string _dbIp;
        private readonly string _dbPort;
        private readonly string _dbUserName;
        private readonly string _dbPwd;
        private readonly string _dbName;
        /// <summary>
        /// Forms the remote-command table name T_{name}_RemoteCmd used by UpdateCmdExeStatus and
        /// UpdateCmdExeResult.
        /// </summary>
        private readonly string _dbTableName;
        /// <summary>
        /// Assigned only by the API constructor and used by UpdateCmdExeResultByApi.
        /// </summary>
        private readonly string _cmdResultUpdateUrl;
        private readonly SiteCmdCtrl _siteCmdCtrl;
        /// <summary>
        /// Volatile so the sweep thread started by the API constructor sees the value StopTelviRen
        /// writes from another thread.
        /// </summary>
        private volatile bool _stopped;

        #endregion

        #region Constructor

        /// <summary>
        /// Database-backed constructor. Its idle-connection sweep runs every 120 s.
        /// </summary>
        public TelviRenMng(string dbIp, string dbPort, string dbUserName, string dbPwd, string dbName, string dbTableName, string remoteCmdWsUrl)
        {
            _dbIp = dbIp;
            _dbPort = dbPort;
            _dbUserName = dbUserName;
            _dbPwd = dbPwd;
            _dbName = dbName;
            ConnDeviceSockets = new ConcurrentDictionary<string, ZzSocketConn>();
            SendPkgList = new List<ZzCmdSendStatusModel>();
            // Each handler subscribed below starts its sending work on another thread. Long sleeps
            // between packages therefore do not hold up the watcher.
            _cmdWatcher = new PrirezaCmdWatcher(dbIp, dbPort, dbUserName, dbPwd, dbName, dbTableName);
            _dataDb = new SqlServerDb(dbIp, dbPort, dbUserName, dbPwd, dbName);
            _dbTableName = dbTableName;
            _cmdWatcher.GkdCmdRefreshedEvent += CmdWatcherOnGkdCmdRefreshedEvent;
            _cmdWatcher.RatioCmdRefreshedEvent += CmdWatcherOnRatioCmdRefreshedEvent;
            _cmdWatcher.GkdGasCmdRefreshedEvent += CmdWatcherOnGkdGasCmdRefreshedEvent;
            _cmdWatcher.RemoteCmdRefreshedEvent += CmdWatcherOnRemoteCmdRefreshedEvent;
            PkgFac = new PrirezaPkgFac();
            //开启指令发送检查Timer，每五分钟间隔检查
            _reSendCmdTimer = new Timer(300000) { AutoReset = true };
            // 300000 ms is five minutes. An entry added just after a tick waits almost five
            // minutes for its first resend.
            _reSendCmdTimer.Elapsed += ReSendCmdTimerOnElapsed;
            _reSendCmdTimer.Start();
            // 120000 ms matches the two-minute idle threshold in CleanDeviceSockets. A connection
            // last heard 1 min 59 s before a sweep is only dropped at the following sweep, about
            // four minutes after its last traffic.
            _cleanConnTimer = new Timer(120000) { AutoReset = true };
            _cleanConnTimer.Elapsed += CleanConnTimerOnElapsed;
            _cleanConnTimer.Start();

            //开启WebServiceApi 配置实时配置传输
            _siteCmdCtrl = new SiteCmdCtrl(remoteCmdWsUrl);
            // Site commands from the web service go straight to SendCmdToSite on whatever thread
            // SiteCmdCtrl raises the event.
            _siteCmdCtrl.RemoteCmdRefreshed += SiteCmdCtrlOnRemoteCmdRefreshed;
        }

        #endregion

        #region Public Methods

        private void SiteCmdCtrlOnRemoteCmdRefreshed(List<SiteCmdModel> sendCmd)
        {
            // Forwards the batch unchanged. A null list is handled inside SendCmdToSite.
            SendCmdToSite(sendCmd);
        }

        /// <summary>
        /// API-mode constructor: commands come from HTTP URLs and the database settings stay unset.
        /// _dataDb stays null, so the IsExec resets and ratio-setting updates are skipped.
        /// </summary>
        public TelviRenMng(string cmdApiUrl, string cmdReplyUrl, string cmdResultUrl, string remoteCmdWsUrl)
        {
            ConnDeviceSockets = new ConcurrentDictionary<string, ZzSocketConn>();
            SendPkgList = new List<ZzCmdSendStatusModel>();
            _cmdWatcher = new PrirezaCmdWatcher(cmdApiUrl, cmdReplyUrl);
            _cmdResultUpdateUrl = cmdResultUrl;
            _cmdWatcher.GkdCmdRefreshedEvent += CmdWatcherOnGkdCmdRefreshedEvent;
            _cmdWatcher.RatioCmdRefreshedEvent += CmdWatcherOnRatioCmdRefreshedEvent;
            _cmdWatcher.GkdGasCmdRefreshedEvent += CmdWatcherOnGkdGasCmdRefreshedEvent;
            _cmdWatcher.RemoteCmdRefreshedEvent += CmdWatcherOnRemoteCmdRefreshedEvent;
            PkgFac = new PrirezaPkgFac();
            // Replaces _cleanConnTimer in this mode. The flag is checked only after each
            // two-minute sleep, so the thread ends up to two minutes after StopTelviRen is called.
            // IsBackground keeps it from holding the process open.
            new Thread(() =>
            {
                while (true)
                {
                    Thread.Sleep(120000);
                    if (_stopped) return;
                    CleanDeviceSockets();
                }
            }) { IsBackground = true }.Start();
            //开启指令发送检查Timer，每五分钟间隔检查
            _reSendCmdTimer = new Timer(300000) { AutoReset = true };
            _reSendCmdTimer.Elapsed += ReSendCmdTimerOnElapsed;
            _reSendCmdTimer.Start();
            //开启WebServiceApi 配置实时配置传输
            _siteCmdCtrl = new SiteCmdCtrl(remoteCmdWsUrl);
            // Same routing as in the database constructor: pushed site commands go directly to
            // SendCmdToSite.
            _siteCmdCtrl.RemoteCmdRefreshed += SiteCmdCtrlOnRemoteCmdRefreshed;
        }

        /// <summary>
        /// Writes each site command to the socket of its station as ASCII. Status "1" means it was
        /// written and "-1" means no connection has that MN. Any other failure is reported, leaves
        /// the status as it was and goes on with the rest of the batch.
        /// </summary>
        private void SendCmdToSite(List<SiteCmdModel> sendCmd)
        {
            try
            {
                // A null batch returns before any status update. An empty batch simply runs no
                // iterations.
                if (sendCmd == null) return;
                foreach (var cmd in sendCmd)
                {
                    try
                    {
                        // The MN lookup is case-insensitive and takes the first match, as in every
                        // other send path.
                        var conn = FindConnByMn(cmd.StaMn);
                        if (conn == null)
                            throw new KeyNotFoundException();
                        // The command text is encoded as ASCII, so any non-ASCII character is sent
                        // as '?'.
                        var sendBytes = Encoding.ASCII.GetBytes(cmd.CmdContent);
                        conn.Zzsocket.Send(sendBytes);
                        _siteCmdCtrl.UpdateSiteCmdStatus(cmd.Tid, "1", "0");
                    }
                    catch (KeyNotFoundException)
                    {
                        _siteCmdCtrl.UpdateSiteCmdStatus(cmd.Tid, "-1", "0");
                    }
                    catch (Exception exception)
                    {
                        // A send failure other than a missing connection leaves the site status
                        // untouched, so only the error text records it.
                        ErrorMsg($"站点指令下发失败：{exception.Message}\r\n");
                    }
                }
            }
            catch (Exception)
            {
            }
        }

        /// <summary>
        /// SendRemoteCmd runs on a new task because it has no try block of its own. The first
        /// exception ends the rest of the batch and reaches the OnlyOnFaulted continuation as an
        /// AggregateException text.
        /// </summary>
        private void CmdWatcherOnRemoteCmdRefreshedEvent(List<RemoteCmdModel> cmdList)
        {
            var task = new Task(SendRemoteCmd, cmdList);
            task.Start();
            task.ContinueWith(
                t =>
                {
                    ErrorMsg($"指令下发失败：{t.Exception}");
                },
                TaskContinuationOptions.OnlyOnFaulted);
        }

        /// <summary>
        /// SendGasRatioData runs through an asynchronous delegate call. The completion callback
        /// resets IsExec to 0 for every model in the list once the method returns, including models
        /// not reached when its loop stopped on an exception.
        /// </summary>
        private void CmdWatcherOnGkdGasCmdRefreshedEvent(List<ZzGasRatioModel> gasRatioCmdList)
        {
            new Action<List<ZzGasRatioModel>>(SendGasRatioData).BeginInvoke(gasRatioCmdList,
                  result => { foreach (var gasRatio in gasRatioCmdList) { _dataDb?.Update("Update GRatioGas Set IsExec = 0 Where ID = '" + SqlText(gasRatio.Id.ToUpper()) + "'"); } }, null);
        }

        private void ReSendCmdTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // The timer is stopped first so that no second Elapsed can start while this pass holds
            // the lock and sends.
            _reSendCmdTimer.Stop();
            // Locking SendPkgList makes AddSendPkgStatus and SetSendPkgStatus wait until the
            // resend and cleanup finish.
            lock (SendPkgList)
            {
                try
                {
                    // The query is lazy and is evaluated by the foreach inside the lock. Only
                    // unacknowledged entries with fewer than three retries are resent.
                    var resendCmdList = SendPkgList.Where(p => p.RetryCount < 3 && !p.IsSendSuccess);
                    foreach (var sendData in resendCmdList)
                    {
                        // An empty cn stops SendPkgToDestination from adding a second tracking
                        // entry for a resend, so the retry count stays on the original entry.
                        SendPkgToDestination(sendData.PkgStr, sendData.Mn, string.Empty);
                        // The count rises even when the send found no connection. An entry is
                        // resent on three ticks (0→1→2→3), then removed at the end of the third
                        // tick, about fifteen minutes after tracking began.
                        sendData.RetryCount++;
                    }
                }
                catch (Exception exception)
                {
                    ErrorMsg($"指令重发异常:{exception.Message}\r\n");
                }

                // Cleanup runs even if the resend loop threw. It drops acknowledged entries and
                // entries with three retries, so an entry acknowledged during the wait is removed
                // here.
                if (SendPkgList.Count > 0)
                    SendPkgList.RemoveAll(p => p.IsSendSuccess || p.RetryCount >= 3);
            }
            _reSendCmdTimer.Start();
        }

        /// <summary>
        /// Each key is a station MN. An exception for one station is reported, and the remaining
        /// stations are still sent.
        /// </summary>
        private void CmdWatcherOnGkdCmdRefreshedEvent(Dictionary<string, List<ZzGkdModel>> cmdDic)
        {
            foreach (var gkdPkgWithParam in cmdDic)
            {
                try
                {
                    SendGkdData(gkdPkgWithParam.Key, gkdPkgWithParam.Value);
                }
                catch (Exception e)
                {
                    ErrorMsg($"发送国控点小时数据失败:{e.Message}\r\n");
                }
            }
        }

        private void CmdWatcherOnRatioCmdRefreshedEvent(List<ZzRatioModel> ratioCmdList)
        {
            // This is the particle-coefficient counterpart of the gas handler. After SendRatioData
            // returns, each listed GRatio row gets IsExec = 0 by its upper-cased, quote-escaped
            // Id.
            new Action<List<ZzRatioModel>>(SendRatioData).BeginInvoke(ratioCmdList, result => { foreach (var ratio in ratioCmdList) { _dataDb?.Update($"Update GRatio Set IsExec = 0 Where ID = '{SqlText(ratio.Id.ToUpper())}'"); } }, null);
        }

        private void CleanConnTimerOnElapsed(object sender, ElapsedEventArgs elapsedEventArgs)
        {
            // This is the database-mode sweep, run on a timer pool thread every two minutes.
            CleanDeviceSockets();
        }

        public void StopTelviRen()
        {
            // The flag only affects the background sweep thread. Existing connections, tracked
            // packages and event subscriptions are left as they are.
            _stopped = true;
            _cleanConnTimer?.Stop();
            _reSendCmdTimer.Stop();
        }

        /// <summary>
        /// Registers a socket under a connection id and returns a status text for logging. An
        /// unknown id is added with the MN and raises Online. A known id with no MN is replaced by
        /// a fresh entry carrying the MN and a new access time. A known id whose MN is set and
        /// whose socket is no longer Connected is closed and removed without adding the new socket.
        /// A known id that is still connected is left unchanged.
        /// </summary>
        public string UpdateDeviceSockets(string id, string mn, Socket connSocket)
        {
            var operationStr = string.Empty;
            if (ConnDeviceSockets.TryGetValue(id, out var socketConn))
            {
                if (string.IsNullOrEmpty(socketConn.Mn))
                {
                    // TryUpdate compares against the value read above. If another thread changed
                    // the entry in between, the update fails and the text reports failure.
                    var opRes = ConnDeviceSockets.TryUpdate(id, new ZzSocketConn(DateTime.Now) { Zzsocket = connSocket, Mn = mn }, socketConn);
                    operationStr = "站点[" + id + "]mn 添加" + (opRes ? "成功" : "失败");
                }
                else
                {
                    // For an entry that is still connected, nothing is replaced. Only the
                    // duplicate-MN check below runs.
                    if (!socketConn.Zzsocket.Connected)
                    {
                        try
                        {
                            // Shutdown on a socket that is already disconnected can throw. The
                            // catch reports it, and the finally still raises ConnSocketRemoved, so
                            // the entry is removed in any case.
                            socketConn.Zzsocket.Shutdown(SocketShutdown.Both);
                            socketConn.Zzsocket.Close();
                            socketConn.Zzsocket.Dispose();
                        }
                        catch (Exception ex)
                        {
                            ErrorMsg("更新移除Socket连接失败:" + ex.Message + "\r\n");
                        }
                        finally
                        {
                            ConnSocketRemoved?.Invoke("MN连接地址更新，重置连接", id);
                        }
                        // The new socket is not stored in this branch. A later call with the same
                        // id finds no entry and takes the add path.
                        var opRes = ConnDeviceSockets.TryRemove(id, out _);
                        operationStr = "站点[" + id + "]通讯地址更新" + (opRes ? "成功" : "失败");
                    }
                }

                // The duplicate-MN check runs for every known id but not for a fresh add. A new id
                // that carries an MN already held by another key keeps both entries until a later
                // call.
                operationStr += DistinctConnection(id, mn, connSocket);
            }
            else
            {
                // TryAdd fails only if another thread added the same id first. Online is raised
                // either way.
                var opRes = ConnDeviceSockets.TryAdd(id, new ZzSocketConn(DateTime.Now) { Zzsocket = connSocket, Mn = mn });
                operationStr = "站点[" + id + "]通讯地址添加" + (opRes ? "成功" : "失败");
                Online?.Invoke(mn);
            }
            return operationStr;
        }

        /// <summary>
        /// Ensures only one connection per MN, matched without regard to case. The first other key
        /// found with this MN has its socket closed and its entry removed. The method returns after
        /// the first match, so any further duplicates stay.
        /// </summary>
        private string DistinctConnection(string id, string mn, Socket socket)
        {
            // Enumerating Keys works on a snapshot, so the removal below does not disturb the
            // loop.
            foreach (var key in ConnDeviceSockets.Keys)
            {
                // The key may already have been removed by the sweep or RemoveSocket, so a failed
                // lookup is skipped.
                if (!ConnDeviceSockets.TryGetValue(key, out var cSocketConn)) continue;
                if (cSocketConn.Mn.ToLower() != mn.ToLower())
                    continue;
                // The caller's own entry shares the MN by definition and must survive.
                if (key == id)
                    continue;
                try
                {
                    cSocketConn.Zzsocket.Shutdown(SocketShutdown.Both);
                    cSocketConn.Zzsocket.Close();
                    cSocketConn.Zzsocket.Dispose();
                }
                catch (Exception ex)
                {
                    ErrorMsg("更新移除Socket连接失败:" + ex.Message + "\r\n");
                }
                finally
                {
                    ConnSocketRemoved?.Invoke("MN连接地址更新，重置连接", key);
                }
                var opRes = ConnDeviceSockets.TryRemove(key, out _);
                // The returned text names the caller's id, not the removed key. The removed key is
                // only reported through ConnSocketRemoved.
                return "站点[" + id + "]通讯地址更新" + (opRes ? "成功" : "失败");
            }
            return "无需重新绑定Socket通讯对象";
        }

        public void RemoveSocket(string id)
        {
            // An unknown id only produces an error text. No events are raised.
            if (ConnDeviceSockets.TryGetValue(id, out var connSocket))
            {
                // The MN is read before removal so Offline can still report it.
                var mn = connSocket.Mn;
                try
                {
                    connSocket.Zzsocket.Shutdown(SocketShutdown.Both);
                    connSocket.Zzsocket.Close();
                    connSocket.Zzsocket.Dispose();
                }
                catch (Exception exception)
                {
                    ErrorMsg("移除连接" + id + " 失败：" + exception.Message);
                }
                finally
                {
                    // Removal and both events sit in the finally block, so the entry is dropped
                    // even when closing the socket throws.
                    var opRes = ConnDeviceSockets.TryRemove(id, out _);
                    var opStr = "站点[" + id + "]断开连接" + (opRes ? "成功" : "失败") + "\r\n";
                    ConnSocketRemoved?.Invoke(opStr, id);
                    Offline?.Invoke(mn);
                }
            }
            else
            {
                ErrorMsg("站点" + id + " 未找到对应连接");
            }
        }

        /// <summary>
        /// Runs from the timer or the background thread. It works on a copied key list because
        /// entries are removed while it iterates.
        /// </summary>
        private void CleanDeviceSockets()
        {
            var currentTime = DateTime.Now;
            foreach (var id in new List<string>(ConnDeviceSockets.Keys))
            {
                // The key may vanish between the copy and this lookup, for example through
                // RemoveSocket, and is then skipped.
                if (ConnDeviceSockets.TryGetValue(id, out var socketConn))
                {
                    var conMn = string.Empty;
                    // The threshold is strictly over two minutes of AccessTime age. With
                    // AccessTime 10:00:00, a sweep at 10:02:00 keeps the entry and a sweep at
                    // 10:02:01 removes it.
                    if (currentTime.Subtract(socketConn.AccessTime).TotalMinutes > 2)//<<未通讯大于2分钟
                    {
                        try
                        {
                            conMn = socketConn.Mn;
                            socketConn.Zzsocket.Shutdown(SocketShutdown.Both);
                            // This path shuts down and closes but does not call Dispose as the
                            // other removal paths do.
                            socketConn.Zzsocket.Close();
                        }
                        catch (Exception ex)
                        {
                            ErrorMsg("清理Socket连接失败:" + ex.Message + "\r\n");
                        }
                        finally
                        {
                            // Removal runs even when closing fails, and its result goes into the
                            // reported text.
                            var opRes = ConnDeviceSockets.TryRemove(id, out _);
                            ReportIdleConnRemoved(conMn, id, opRes);
                        }
                    }
                    else
                    {
                        conMn = socketConn.Mn;
                        // Live connections are re-announced on every sweep, about every two
                        // minutes each.
                        Online?.Invoke(conMn);
                    }

                }
            }
        }


        private void ErrorMsg(string errorTxt)
        {
            // All error texts in this class go through here, except UpdateCmdStatus, which writes
            // to the console.
            TransMngError?.Invoke(errorTxt);
        }

        private void ReportIdleConnRemoved(string mn, string id, bool removeSucceeded)
        {
            // The status text names the MN, while the event argument is the connection id,
            // matching the other ConnSocketRemoved calls.
            var stateStr = $"站点[{mn}]通讯闲置超时(2分钟)，断开连接{(removeSucceeded ? "成功" : "失败")}\r\n";
            ConnSocketRemoved?.Invoke(stateStr, id);
            Offline?.Invoke(mn);
        }

        /// <summary>
        /// Handles one received package for a station MN. The package is logged and dispatched only
        /// when its CRC matches, and any failure is logged as type 3 without a reply.
        /// </summary>
        public void ExecData(string mn, string pkgStr)
        {
            // GetDataPkgValue returns an empty string, never null, when no segment contains "CN".
            // Such a package passes the null test and falls to the default case.
            var type = GetDataPkgValue(pkgStr, "CN");
            // The CRC is taken as four hex characters ending two characters before the end. For a
            // package ending in "1A2B" followed by two line-end characters, crc is "1A2B".
            var crc = pkgStr.Substring(pkgStr.Length - 6, 4);
            // The check covers the trimmed package minus its last four characters. This matches
            // the slice above only when the two trailing characters are whitespace removed by
            // Trim.
            var crcVerify = PkgFac.GetStrCrc(pkgStr.Trim().Substring(0, pkgStr.Trim().Length - 4));
            // Non-hex CRC text fails TryParse and is treated the same as a mismatch.
            if (!int.TryParse(crc, NumberStyles.HexNumber, CultureInfo.InvariantCulture, out var crcValue) || crcVerify != crcValue)
            {
                // Ctype 3 is written only here, for packages rejected by the CRC check.
                LogDbInsert(3, pkgStr, mn);
                return;
            }
            // Ctype 1 marks an accepted incoming package. Sent packages are 0 and sends with no
            // connection are 2.
            LogDbInsert(1, pkgStr, mn);
            if (type != null)
                switch (type)
                {
                    // The reply and the latest data take more than twelve seconds of sleeps, so
                    // they run on a task and the caller's receive loop is not blocked. Faults are
                    // reported through the continuation.
                    case "A000": //参数切换心跳 数据应答
                        var initTask = new Task(SendDeviceInitConnPkg, mn);
                        initTask.Start();
                        initTask.ContinueWith(
                            t =>
                            {
                                ErrorMsg($"发送反馈包及最近一条国控点数据异常:{t.Exception}");
                            },
                            TaskContinuationOptions.OnlyOnFaulted);
                        break;
                    case "A001": //扬尘系数配置 数据应答
                        // The B001 reply is sent untracked before the database write. The station
                        // gets its acknowledgement even if the coefficients fail the numeric check
                        // and are not stored.
                        var ratioReplyPkg = GetFeedBackPkg(mn, "B001");
                        SendPkgToDestination(ratioReplyPkg, mn, string.Empty);
                        UpdateRatioSetting(mn, pkgStr);
                        break;
                    case "A002": //四气系数配置 数据应答
                        // The order matches the A001 case: an untracked B002 reply first, then
                        // GRatioGas is updated from the package values.
                        var ratioGasReplyPkg = GetFeedBackPkg(mn, "B002");
                        SendPkgToDestination(ratioGasReplyPkg, mn, string.Empty);
                        UpdateRatioGasSetting(mn, pkgStr);
                        break;
                    // Each B code confirms the A code with the same number. Only the oldest
                    // pending tracked entry for this MN is marked, so one reply clears one entry.
                    case "B001": //反馈扬尘系数执行结果
                        SetSendPkgStatus(mn, "A001");
                        break;
                    case "B002"://反馈四气参数配置结果
                        SetSendPkgStatus(mn, "A002");
                        break;
                    case "B003"://反馈颗粒物国控点数据传输结果
                        SetSendPkgStatus(mn, "A003");
                        break;
                    case "B004"://反馈扬尘系数配置结果
                        SetSendPkgStatus(mn, "A004");
                        break;
                    case "B005"://反馈扬尘系数配置结果（附加命令）
                        SetSendPkgStatus(mn, "A005");
                        break;
                    case "B006"://反馈四气国控点数据传输结果
                        SetSendPkgStatus(mn, "A006");
                        break;
                    case "B007"://反馈四气参数配置结果（附加命令）
                        SetSendPkgStatus(mn, "A007");
                        break;
                    case "B008"://反馈设备状态设置结果
                        SetSendPkgStatus(mn, "A008");
                        break;
                    case "B009"://反馈工参配置结果
                        SetSendPkgStatus(mn, "A009");
                        break;
                    default:
                        break;
                }
        }

        /// <summary>
        /// Builds an acknowledgement with only MN, QN and CN. QN is local time to the minute in
        /// yyyyMMddHHmm form, twelve digits.
        /// </summary>
        private string GetFeedBackPkg(string mn, string type)
        {
            var mnPair = new Dictionary<string, string>();
            var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
            mnPair.Add("MN", mn);
            mnPair.Add("QN", transTime);
            mnPair.Add("CN", type);
            return PkgFac.GetPkgStr(mnPair);
        }

        /// <summary>
        /// The parameter is typed object so the method can be used as a Task action with the MN as
        /// state.
        /// </summary>
        private void SendDeviceInitConnPkg(object mn)
        {
            var staMn = (string)mn;
            var heartResponse = GetFeedBackPkg(staMn, "B000");
            SendPkgToDestination(heartResponse, staMn, "");
            // The two-second pause separates the B000 acknowledgement from the data packages that
            // follow.
            Thread.Sleep(2000);
            SendCurrentLastGkdData(staMn);
        }

        /// <summary>
        /// Sends the station's most recent stored particle values as A003, then after ten seconds
        /// its gas values as A006. Both are tracked for resend.
        /// </summary>
        private void SendCurrentLastGkdData(string mn)
        {
            // The subquery picks this station's latest DTime across all parameter types. If that
            // timestamp has no particle rows, this block sends nothing.
            var sqlStr = $" SELECT * FROM dbo.GTransData WHERE DTime = (SELECT MAX(DTime) FROM dbo.GTransData WHERE did = '{SqlText(mn)}') and did = '{SqlText(mn)}' and ParamType = 0 ";

            var dataSet = _dataDb.Query(sqlStr);
            if (dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                var rows = dataSet.Tables[0].AsEnumerable();
                // Only the first row's Interval decides the filter. With more than two rows at
                // Interval 20, only rows whose ExecIndex is "3" are kept.
                if (rows.Count() > 2 && rows.First()["Interval"].ToString() == "20")
                {
                    rows = rows.Where(p => p["ExecIndex"].ToString() == "3");
                }
                var mnPair = new Dictionary<string, string>();
                var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
                mnPair.Add("MN", mn);
                mnPair.Add("QN", transTime);
                mnPair.Add("CN", "A003");
                foreach (var row in rows)
                {
                    // Unmapped parameter codes all become "GKD". A second such code, or any
                    // repeated name, makes Add throw, which is reported, and the loop continues
                    // with the next row.
                    var dbParam = GetConvertedParamName(row["ParamCode"].ToString());
                    try
                    {
                        // F2 rounds to two decimals, for example 35.456 becomes "35.46".
                        mnPair.Add(dbParam, Convert.ToDouble(row["DsValue"]).ToString("F2"));
                    }
                    catch (Exception exception)
                    {
                        ErrorMsg($"获取最近一条颗粒物国控点数据异常：{exception.Message}\r\n");
                    }
                }
                // DT is the first remaining row's DTime truncated to the hour in yyyyMMddHH form.
                mnPair.Add("DT", Convert.ToDateTime(rows.First()["DTime"]).ToString("yyyyMMddHH"));
                var pkgStr = PkgFac.GetPkgStr(mnPair);
                SendPkgToDestination(pkgStr, mn, "A003");
            }

            // The ten-second wait happens even when no particle package was sent.
            Thread.Sleep(10000);

            //气体
            sqlStr = $" SELECT * FROM dbo.GTransData WHERE DTime = (SELECT MAX(DTime) FROM dbo.GTransData WHERE did = '{SqlText(mn)}') and did = '{SqlText(mn)}' and ParamType = 1 ";
            dataSet = _dataDb.Query(sqlStr);
            if (dataSet != null && dataSet.Tables.Count > 0 && dataSet.Tables[0].Rows.Count > 0)
            {
                var rows = dataSet.Tables[0].AsEnumerable();
                if (rows.Count() > 2 && rows.First()["Interval"].ToString() == "20")
                {
                    rows = rows.Where(p => p["ExecIndex"].ToString() == "3");
                }
                var mnPair = new Dictionary<string, string>();
                var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
                mnPair.Add("MN", mn);
                mnPair.Add("QN", transTime);
                mnPair.Add("CN", "A006");
                foreach (var row in rows)
                {
                    var dbParam = GetConvertedParamName(row["ParamCode"].ToString());
                    try
                    {
                        // Gas values use three decimals, for example 0.8 becomes "0.800".
                        mnPair.Add(dbParam, Convert.ToDouble(row["DsValue"]).ToString("F3"));
                    }
                    catch (Exception exception)
                    {
                        ErrorMsg("获取最近一条四气国控点数据异常：" + exception.Message + "\r\n");
                    }
                }
                mnPair.Add("DT", Convert.ToDateTime(rows.First()["DTime"]).ToString("yyyyMMddHH"));
                var pkgStr = PkgFac.GetPkgStr(mnPair);

                SendPkgToDestination(pkgStr, mn, "A006");
            }
        }

        /// <summary>
        /// Linear scan over a copy of the keys with a case-insensitive MN compare. The first hit is
        /// returned, and null is returned when no entry has the MN.
        /// </summary>
        private ZzSocketConn FindConnByMn(string mn)
        {
            foreach (var key in new List<string>(ConnDeviceSockets.Keys))
            {
                if (ConnDeviceSockets.TryGetValue(key, out var socketConn) && socketConn.Mn.ToLower() == mn.ToLower())
                {
                    return socketConn;
                }
            }
            return null;
        }

        /// <summary>
        /// Used by all tracked sends. A non-empty cn adds a tracking entry only after Socket.Send
        /// returned, so packages for a missing station are logged as type 2 and never resent.
        /// </summary>
        public void SendPkgToDestination(string pkgStr, string mn, string cn)
        {
            try
            {
                var conn = FindConnByMn(mn);
                if (conn == null)
                    throw new KeyNotFoundException("MN-" + mn + "的发送Socket对象未找到");
                var sendBytes = Encoding.ASCII.GetBytes(pkgStr);
                conn.Zzsocket.Send(sendBytes);
                // Ctype 0 records the package as sent.
                LogDbInsert(0, pkgStr, mn);

                if (!string.IsNullOrEmpty(cn))
                {
                    //追踪命令的执行状态
                    AddSendPkgStatus(pkgStr, mn, cn);
                }
            }
            catch (KeyNotFoundException)
            {
                LogDbInsert(2, pkgStr, mn);
            }

            catch (Exception ex)
            {
                // Socket or encoding failures are only reported. They write no log row and add no
                // tracking entry.
                ErrorMsg("数据包发送失败：" + ex.Message + "\r\n");
            }
        }

        /// <summary>
        /// Returns 1 after a send and -1 when no connection has the MN. Other exceptions are not
        /// caught and reach the caller. sendBytesCount is written only on a successful send, with
        /// the value Socket.Send returned.
        /// </summary>
        public int? SendPkgToDevice(string pkgStr, string mn, ref int sendBytesCount)
        {
            int? resultSign = null;
            try
            {
                var conn = FindConnByMn(mn);
                if (conn == null)
                    throw new KeyNotFoundException("MN-" + mn + "的发送Socket对象未找到");
                var sendBytes = Encoding.ASCII.GetBytes(pkgStr);
                sendBytesCount = conn.Zzsocket.Send(sendBytes);
                resultSign = 1;
            }
            catch (KeyNotFoundException)
            {
                resultSign = -1;
            }
            return resultSign;
        }

        /// <summary>
        /// Same lookup, send and logging as SendPkgToDestination, but the package is never tracked
        /// or resent.
        /// </summary>
        public void SendCalDataToDestination(string pkgStr, string mn)
        {
            try
            {
                var conn = FindConnByMn(mn);
                if (conn == null)
                    throw new KeyNotFoundException();
                var sendBytes = Encoding.ASCII.GetBytes(pkgStr);
                conn.Zzsocket.Send(sendBytes);
                LogDbInsert(0, pkgStr, mn);
            }
            catch (KeyNotFoundException)
            {
                LogDbInsert(2, pkgStr, mn);
            }

            catch (Exception ex)
            {
                ErrorMsg($"数据包发送失败：{ex.Message}\r\n");
            }
        }

        /// <summary>
        /// The MN is stored lower-case so SetSendPkgStatus, which lower-cases the incoming MN,
        /// matches whatever case was used here.
        /// </summary>
        private void AddSendPkgStatus(string pkg, string mn, string cn)
        {
            var cmPkg = new ZzCmdSendStatusModel();
            cmPkg.Mn = mn.ToLower();
            cmPkg.PkgStr = pkg;
            cmPkg.RetryCount = 0;
            cmPkg.Cn = cn;
            cmPkg.IsSendSuccess = false;
            lock (SendPkgList)
            {
                SendPkgList.Add(cmPkg);
            }
        }

        /// <summary>
        /// FirstOrDefault follows list order, so with two pending A003 entries for the same MN the
        /// first B003 marks the older one. Marked entries stay in the list until the resend timer
        /// removes them.
        /// </summary>
        private void SetSendPkgStatus(string mn, string cn)
        {
            lock (SendPkgList)
            {
                // A null mn compares against null and matches no entry. The case-sensitive Cn
                // compare needs the exact code string.
                var cmPkg = SendPkgList.FirstOrDefault(p => !p.IsSendSuccess && p.Cn.Equals(cn) && p.Mn.Equals(mn?.ToLower()));
                if (cmPkg != null)
                    cmPkg.IsSendSuccess = true;

            }
        }

        /// <summary>
        /// Writes one GTLog row through its own SqlServerDb. Ctime is local time as yyyy-MM-dd
        /// HH:mm:ss and Did is the MN in upper case, unlike the lower-case MN in SendPkgList.
        /// </summary>
        private void LogDbInsert(int type, string pkg, string mn)
        {
            var logSql =
                $"INSERT INTO dbo.GTLog( ID ,Ctype ,Pkg ,Ctime ,Did)VALUES  ( '{Guid.NewGuid()}', {type} ,'{SqlText(pkg)}','{DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss")}', '{SqlText(mn.ToUpper())}' )";
            var logDb = new SqlServerDb(_dbIp, _dbPort, _dbUserName, _dbPwd, _dbName);
            logDb.Insert(logSql);
        }

        private static string SqlText(string value)
        {
            // Doubles each single quote so the text stays inside a quoted SQL literal, for example
            // a'b becomes a''b. Null becomes an empty literal.
            return value == null ? string.Empty : value.Replace("'", "''");
        }

        private static bool IsSqlNumber(string value)
        {
            // Gates values that are placed unquoted into UPDATE statements. Invariant culture
            // accepts "1.5" and rejects "1,5", and an empty string from a missing key also fails.
            return double.TryParse(value, NumberStyles.Float, CultureInfo.InvariantCulture, out _);
        }

        /// <summary>
        /// Stores the gas coefficients a station reported into its GRatioGas row. All eleven values
        /// must be present and parse as numbers, otherwise nothing is written.
        /// </summary>
        private void UpdateRatioGasSetting(string mn, string updatePkgStr)
        {
            var gasOzoneGRatio = GetDataPkgValue(updatePkgStr, "KGO3");
            var gasOzoneSRatio = GetDataPkgValue(updatePkgStr, "KRO3");
            var gasNo2GRatio = GetDataPkgValue(updatePkgStr, "KGNO2");
            var gasNo2SRatio = GetDataPkgValue(updatePkgStr, "KRNO2");
            var gasSo2GRatio = GetDataPkgValue(updatePkgStr, "KGSO2");
            var gasSo2SRatio = GetDataPkgValue(updatePkgStr, "KRSO2");
            var gasCoGRatio = GetDataPkgValue(updatePkgStr, "KGCO");
            var gasCoSRatio = GetDataPkgValue(updatePkgStr, "KRCO");
            var gasRandomH = GetDataPkgValue(updatePkgStr, "KHGAS");
            var gasRandomL = GetDataPkgValue(updatePkgStr, "KLGAS");
            var gasState = GetDataPkgValue(updatePkgStr, "CMD_GAS");
            // One missing or non-numeric key skips the whole update, so the row is never partly
            // written.
            if (!new[] { gasOzoneGRatio, gasOzoneSRatio, gasNo2GRatio, gasNo2SRatio, gasSo2GRatio, gasSo2SRatio, gasCoGRatio, gasCoSRatio, gasRandomH, gasRandomL, gasState }.All(IsSqlNumber))
                return;
            var updateStr =
                $"Update GRatioGas set O3GRatio = {gasOzoneGRatio}, O3SRatio = {gasOzoneSRatio}, NO2GRatio = {gasNo2GRatio}, NO2SRatio = {gasNo2SRatio}, SO2GRatio = {gasSo2GRatio}, SO2SRatio = {gasSo2SRatio}, COGRatio = {gasCoGRatio}, COSRatio = {gasCoSRatio}, RandomL = {gasRandomL}, RandomH = {gasRandomH}, ESwitch = {gasState}  where Did = '{SqlText(mn)}'";
            // Values go in as the station sent them, not reformatted. The row is matched by the
            // quote-escaped MN, and the call does nothing in API mode.
            _dataDb?.Update(updateStr);
        }

        /// <summary>
        /// Particle counterpart of UpdateRatioGasSetting. Five values must all parse before GRatio
        /// is updated.
        /// </summary>
        private void UpdateRatioSetting(string mn, string updatePkgStr)
        {
            // Keys are matched by substring on the first segment containing them. "KH" would also
            // match a segment such as "KHGAS" if that came first in the package.
            var particleGRatio = GetDataPkgValue(updatePkgStr, "KG");
            var particleSRatio = GetDataPkgValue(updatePkgStr, "KR");
            var particleRandomH = GetDataPkgValue(updatePkgStr, "KH");
            var particleRandomL = GetDataPkgValue(updatePkgStr, "KL");
            var particleState = GetDataPkgValue(updatePkgStr, "CMD_PM");
            if (!new[] { particleGRatio, particleSRatio, particleRandomH, particleRandomL, particleState }.All(IsSqlNumber))
                return;

            var updateStr =
                $"Update GRatio Set GRatio = {particleGRatio}, SRatio = {particleSRatio}, RandomL = {particleRandomL}, RandomH = {particleRandomH}, ESwitch = {particleState} where Did = '{SqlText(mn)}'";
            _dataDb?.Update(updateStr);
        }

        /// <summary>
        /// Sorts a station's parameters into three flows. Interval 5 with StationType 1 goes to
        /// SendCalBetaPkg, interval 60 to hourly packages and interval 20 to segmented packages.
        /// Each flow runs on its own task, so the flows interleave in time.
        /// </summary>
        private void SendGkdData(string mn, List<ZzGkdModel> gkdParams)
        {
            var calParams = gkdParams.Where(p => p.Interval == 5 && p.StationType == 1).ToList();
            if (calParams.Count > 0)
            {
                var calPkgWithMn = new Dictionary<string, List<ZzGkdModel>> { { mn, calParams } };
                var task = new Task(SendCalBetaPkg, calPkgWithMn);
                task.Start();
            }
            //小时数据
            var hourParams = gkdParams.Where(p => p.Interval == 60).ToList();
            if (hourParams.Count > 0)
            {
                // The list position sets the package type in SendGkdPkg: index 0 becomes particles
                // (A003) and index 1 gases (A006). The order of the two Adds below must stay.
                var hourPkgList = new List<Dictionary<string, List<ZzGkdModel>>>(2);
                var particlePkgWithMn = new Dictionary<string, List<ZzGkdModel>>();
                var gasPkgWithMn = new Dictionary<string, List<ZzGkdModel>>();
                var particles = hourParams.Where(p => p.GkdParamType == 0).ToList();
                var gases = hourParams.Where(p => p.GkdParamType == 1).ToList();
                particlePkgWithMn.Add(mn, particles);
                gasPkgWithMn.Add(mn, gases);
                hourPkgList.Add(particlePkgWithMn);
                hourPkgList.Add(gasPkgWithMn);
                var task = new Task(SendGkdPkg, hourPkgList);
                task.Start();
                task.ContinueWith(
                    t =>
                    {
                        ErrorMsg($"发送国控点小时数据异常:{t.Exception}");
                    },
                    TaskContinuationOptions.OnlyOnFaulted);
            }

            //分段数据
            var splitParams = gkdParams.Where(p => p.Interval == 20).ToList();
            if (splitParams.Count > 0)
            {
                var actualParticlePkgList = new List<string>();
                var actualGasPkgList = new List<string>();

                var gasParams = splitParams.Where(p => p.GkdParamType == 1).ToList();
                var particleParams = splitParams.Where(p => p.GkdParamType == 0).ToList();
                // GroupBy keeps the order in which each ExecIndex first appears, and each group
                // becomes one gas package.
                foreach (var gasParam in gasParams.GroupBy(p => p.ExecIndex))
                {
                    var gasList = gasParam.ToList();
                    var gasPkgStr = GetGkdTransPkgStr(mn, gasList, 1);
                    actualGasPkgList.Add(gasPkgStr);
                }

                foreach (var particleParam in particleParams.GroupBy(p => p.ExecIndex))
                {
                    var pmList = particleParam.ToList();
                    var particlePkgStr = GetGkdTransPkgStr(mn, pmList, 0);
                    actualParticlePkgList.Add(particlePkgStr);
                }

                // Pairs are matched by position, not by ExecIndex value. Particle groups 1, 2, 3
                // with gas groups 1, 2 give (p1, g1), (p2, g2) and (p3, empty).
                var reMatchList = GetGkdPartialDataTransList(actualParticlePkgList, actualGasPkgList);
                if (reMatchList != null)
                {
                    var sendPkgDic = new Dictionary<string, List<string[]>>() { { mn, reMatchList } };
                    // The task sleeps about twenty minutes per pair, so three pairs keep it busy
                    // for roughly an hour.
                    var task = new Task(SendPkgPartial, sendPkgDic);
                    task.Start();
                    task.ContinueWith(
                        t =>
                        {
                            ErrorMsg($"发送国控点分段小时数据异常:{t.Exception}");
                        },
                        TaskContinuationOptions.OnlyOnFaulted);
                }
            }
        }

        /// <summary>
        /// Pairs particle and gas packages by index into two-element arrays. The shorter list is
        /// padded with empty strings, which SendPkgPartial skips, and null is returned on an
        /// unexpected exception.
        /// </summary>
        private List<string[]> GetGkdPartialDataTransList(List<string> particlePkgList, List<string> gasPkgList)
        {
            try
            {
                List<string[]> returnList = new List<string[]>();
                if (particlePkgList.Count == gasPkgList.Count)
                {
                    for (int i = 0; i < particlePkgList.Count; i++)
                    {
                        string[] dataArr = new string[2];
                        dataArr[0] = particlePkgList[i];
                        dataArr[1] = gasPkgList[i];
                        returnList.Add(dataArr);
                    }

                    return returnList;
                }

                // More particle packages: every particle gets a slot and the missing gas slots are
                // empty. For 3 particles and 1 gas the result is (p1, g1), (p2, ""), (p3, "").
                if (particlePkgList.Count > gasPkgList.Count)
                {
                    for (int i = 0; i < particlePkgList.Count; i++)
                    {
                        string[] dataArr = new string[2];
                        dataArr[0] = particlePkgList[i];
                        if (i <= gasPkgList.Count - 1)
                        {
                            dataArr[1] = gasPkgList[i];
                        }
                        else
                        {
                            dataArr[1] = string.Empty;
                        }

                        returnList.Add(dataArr);
                    }

                    return returnList;
                }

                // More gas packages, with particle slots padded the same way.
                for (int i = 0; i < gasPkgList.Count; i++)
                {
                    string[] dataArr = new string[2];
                    if (i <= particlePkgList.Count - 1)
                    {
                        dataArr[0] = particlePkgList[i];
                    }
                    else
                    {
                        dataArr[0] = string.Empty;
                    }
                    dataArr[1] = gasPkgList[i];
                    returnList.Add(dataArr);
                }

                return returnList;
            }
            catch (Exception e)
            {
                ErrorMsg("获取分段传输数据包列表异常:" + e.Message + "\r\n");
                return null;
            }
        }

        /// <summary>
        /// Builds one A003 (type 0, two decimals) or A006 (any other type, three decimals) package.
        /// Each parameter's GTransData row is set to IsExec = 1 while building, before the package
        /// is sent.
        /// </summary>
        private string GetGkdTransPkgStr(string mn, List<ZzGkdModel> gkdParams, int type)
        {
            var mnPair = new Dictionary<string, string>();
            var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
            mnPair.Add("MN", mn);
            mnPair.Add("QN", transTime);
            mnPair.Add("CN", type == 0 ? "A003" : "A006");

            foreach (var gkdParam in gkdParams)
            {
                var dbParam = GetConvertedParamName(gkdParam.GkdParam);
                try
                {
                    // Only the first value per converted name is kept. Several unmapped codes
                    // therefore contribute a single "GKD" value.
                    if (!mnPair.ContainsKey(dbParam))
                        mnPair.Add(dbParam, type == 0 ? gkdParam.GkdValue.ToString("F2") : gkdParam.GkdValue.ToString("F3"));
                }
                catch (Exception exception)
                {
                    ErrorMsg("国控点数据包生成异常:" + exception.Message + "\r\n");
                }
                // A separate connection is opened and disposed for each parameter's update.
                using (var updateDb = new SqlServerDb(_dbIp, _dbPort, _dbUserName, _dbPwd, _dbName))
                {
                    updateDb.Update("Update GTransData Set IsExec = 1 Where ID = '" + SqlText(Convert.ToString(gkdParam.Uid)) + "'");
                }
            }
            // DT comes from the first parameter. Callers pass only non-empty lists: groups are
            // never empty, and SendGkdPkg checks Count first.
            mnPair.Add("DT", gkdParams.First().GkdTime.ToString("yyyyMMddHH"));
            return PkgFac.GetPkgStr(mnPair);
        }

        /// <summary>
        /// Walks one batch of remote commands. Type "4000" becomes a tracked A009 package, and the
        /// spray types are handed to SprayCtrlCmdTriggered. Unknown types are skipped.
        /// </summary>
        private void SendRemoteCmd(object cmdObject)
        {
            foreach (var cmd in (List<RemoteCmdModel>)cmdObject)
            {
                switch (cmd.CmdType)
                {
                    case "4000"://控制面返回指令
                        {
                            var ctrlPanelPkgData = new Dictionary<string, string>();
                            var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
                            ctrlPanelPkgData.Add("MN", cmd.StaMn);
                            ctrlPanelPkgData.Add("QN", transTime);
                            ctrlPanelPkgData.Add("CN", "A009");
                            // CMD_WATER carries the command's ExeStatDetail text unchanged.
                            ctrlPanelPkgData.Add("CMD_WATER", cmd.ExeStatDetail);
                            var pkgStr = PkgFac.GetPkgStr(ctrlPanelPkgData);
                            SendPkgToDestination(pkgStr, cmd.StaMn, "A009");
                            // ExeStat is set to 1 even when no connection existed, because
                            // SendPkgToDestination catches its own failures.
                            UpdateCmdExeStatus(cmd.Tid, 1);
                        }
                        break;
                    case "1":
                        SprayCtrlCmdTriggered?.Invoke(cmd);
                        break;
                    case "0":
                        SprayCtrlCmdTriggered?.Invoke(cmd);
                        break;
                    case "2":
                        SprayCtrlCmdTriggered?.Invoke(cmd);
                        break;
                    case "6003":
                        SprayCtrlCmdTriggered?.Invoke(cmd);
                        break;
                    default:
                        // Any other type moves on to the next command without further work.
                        continue;
                }
            }
        }

        public void UpdateCmdExeStatus(string tid, int exeStat)
        {
            try
            {
                // exeStat is an int, so it is written without quotes. Failures are reported, and
                // nothing happens in API mode.
                _dataDb?.Update($"Update T_{_dbTableName}_RemoteCmd set ExeStat = {exeStat} where TID = '{SqlText(tid)}'");
            }
            catch (Exception exception)
            {
                ErrorMsg("更新指令表执行状态失败:" + exception.Message + "\r\n");
            }
        }

        public void UpdateCmdExeResult(string tid, string resultMsg)
        {
            // Marks the command as having a result with the escaped text. Database exceptions are
            // not caught and reach the caller.
            _dataDb?.Update("Update T_" + _dbTableName + "_RemoteCmd set ExeResult = 1, ExeResultDetail = '" + SqlText(resultMsg) + "' where TID = '" + SqlText(tid) + "'");
        }

        public async Task<string> UpdateCmdExeResultByApi(string tid, string resultMsg)
        {
            var argDic = new Dictionary<string, string>() { { "CommandId", tid }, { "exertn", resultMsg } };
            // Posts CommandId and exertn to the result URL set by the API constructor and returns
            // the response text from HttpHelper.
            return await HttpHelper.SendPostWithParams(_cmdResultUpdateUrl, argDic, 30);
        }

        /// <summary>
        /// For each coefficient set, sends A004 with four values, then two seconds later A005 with
        /// CMD_PM. Both share one QN and both are tracked. An exception stops the remaining sets
        /// because the catch sits outside the loop.
        /// </summary>
        private void SendRatioData(List<ZzRatioModel> ratioList)
        {
            try
            {
                foreach (var ratio in ratioList)
                {
                    var ratioPkg = new Dictionary<string, string>();
                    var ratioValPkg = new Dictionary<string, string>();
                    var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
                    ratioPkg.Add("MN", ratio.Mn);
                    ratioPkg.Add("QN", transTime);
                    ratioPkg.Add("CN", "A004");
                    ratioValPkg.Add("MN", ratio.Mn);
                    ratioValPkg.Add("QN", transTime);
                    ratioValPkg.Add("CN", "A005");
                    // EnableSw is sent with its default ToString output, unlike the coefficients,
                    // which are formatted to two decimals.
                    ratioValPkg.Add("CMD_PM", ratio.EnableSw.ToString());
                    ratioPkg.Add("KG", ratio.Gratio.ToString("F2"));
                    ratioPkg.Add("KR", ratio.Sratio.ToString("F2"));
                    ratioPkg.Add("KH", ratio.RandomH.ToString("F2"));
                    ratioPkg.Add("KL", ratio.RandomL.ToString("F2"));
                    var pkgStr4A004 = PkgFac.GetPkgStr(ratioPkg);
                    var pkgStr4A005 = PkgFac.GetPkgStr(ratioValPkg);
                    SendPkgToDestination(pkgStr4A004, ratio.Mn, "A004");
                    Thread.Sleep(2000);
                    SendPkgToDestination(pkgStr4A005, ratio.Mn, "A005");
                }
            }
            catch (Exception e)
            {
                ErrorMsg("发送扬尘系数异常:" + e.Message + "\r\n");
            }
        }

        /// <summary>
        /// Gas counterpart of SendRatioData: A007 with ten coefficients to two decimals, then after
        /// two seconds A008 with CMD_GAS, both tracked.
        /// </summary>
        private void SendGasRatioData(List<ZzGasRatioModel> gasRatioList)
        {
            try
            {
                foreach (var ratio in gasRatioList)
                {
                    var gasRatioPkg = new Dictionary<string, string>();
                    var gasRatioStatusPkg = new Dictionary<string, string>();
                    var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
                    gasRatioPkg.Add("MN", ratio.Mn);
                    gasRatioPkg.Add("QN", transTime);
                    gasRatioPkg.Add("CN", "A007");
                    gasRatioStatusPkg.Add("MN", ratio.Mn);
                    gasRatioStatusPkg.Add("QN", transTime);
                    gasRatioStatusPkg.Add("CN", "A008");
                    gasRatioStatusPkg.Add("CMD_GAS", ratio.EnableSw.ToString());
                    gasRatioPkg.Add("KGO3", ratio.O3GRatio.ToString("F2"));
                    gasRatioPkg.Add("KRO3", ratio.O3SRatio.ToString("F2"));
                    gasRatioPkg.Add("KGNO2", ratio.No2GRatio.ToString("F2"));
                    gasRatioPkg.Add("KRNO2", ratio.No2SRatio.ToString("F2"));
                    gasRatioPkg.Add("KGSO2", ratio.So2GRatio.ToString("F2"));
                    gasRatioPkg.Add("KRSO2", ratio.So2SRatio.ToString("F2"));
                    gasRatioPkg.Add("KGCO", ratio.CogRatio.ToString("F2"));
                    gasRatioPkg.Add("KRCO", ratio.CosRatio.ToString("F2"));
                    gasRatioPkg.Add("KHGAS", ratio.RandomH.ToString("F2"));
                    gasRatioPkg.Add("KLGAS", ratio.RandomL.ToString("F2"));
                    var pkgStr4A007 = PkgFac.GetPkgStr(gasRatioPkg);
                    var pkgStr4A008 = PkgFac.GetPkgStr(gasRatioStatusPkg);
                    SendPkgToDestination(pkgStr4A007, ratio.Mn, "A007");
                    Thread.Sleep(2000);
                    SendPkgToDestination(pkgStr4A008, ratio.Mn, "A008");
                }
            }
            catch (Exception e)
            {
                ErrorMsg($"发送四气参数配置指令失败:{e.Message}\r\n");
            }
        }

        /// <summary>
        /// Builds each package through the shared CalDataPkgFac instance and marks its GTransData
        /// row with IsExec = 1 before sending. The send is not tracked, so a failure is logged but
        /// never retried.
        /// </summary>
        private void SendCalBetaPkg(object dataList)
        {
            foreach (var gkdPkgWithParam in (Dictionary<string, List<ZzGkdModel>>)dataList)
            {
                var mn = gkdPkgWithParam.Key;
                foreach (var gkdParam in gkdPkgWithParam.Value)
                {
                    var calPkg = CalDataPkgFac.GetInstance().GetCalDataPkg(mn, gkdParam);
                    using (var dataDb = new SqlServerDb(_dbIp, _dbPort, _dbUserName, _dbPwd, _dbName))
                    {
                        dataDb.Update($"Update GTransData Set IsExec = 1 Where ID = '{SqlText(Convert.ToString(gkdParam.Uid))}'");
                    }
                    SendCalDataToDestination(calPkg, mn);
                }
            }
        }

        /// <summary>
        /// Position in the list decides the type. Index 0 is built and tracked as A003 and index 1
        /// as A006, with ten seconds after each non-empty package. An empty particle list means the
        /// gas package goes out at once.
        /// </summary>
        private void SendGkdPkg(object dataList)
        {
            var dataPkgList = (List<Dictionary<string, List<ZzGkdModel>>>)dataList;
            for (int i = 0; i < dataPkgList.Count; i++)
            {
                var dataPkg = dataPkgList[i];
                if (dataPkg != null)
                {
                    // Each dictionary holds one MN, so FirstOrDefault is that station's entry.
                    if (dataPkg.FirstOrDefault().Value.Count != 0)
                    {
                        var pkgStr = GetGkdTransPkgStr(dataPkg.FirstOrDefault().Key, dataPkg.FirstOrDefault().Value, i);
                        SendPkgToDestination(pkgStr, dataPkg.FirstOrDefault().Key, i == 0 ? "A003" : "A006");
                        Thread.Sleep(10000);
                    }
                }
            }
        }

        /// <summary>
        /// For each pair, sends the particle package, waits ten seconds, sends the gas package,
        /// then waits twenty minutes. One pair takes a little over twenty minutes, including a
        /// final wait after the last pair.
        /// </summary>
        private void SendPkgPartial(object pkgDic)
        {
            foreach (var pkgData in (Dictionary<string, List<string[]>>)pkgDic)
            {
                foreach (var trData in pkgData.Value)
                {
                    try
                    {
                        if (!string.IsNullOrWhiteSpace(trData[0]))
                        {
                            var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
                            // QN is replaced at send time so it reflects when the package goes
                            // out, not when SendGkdData built it.
                            var oldQn = GetDataPkgValue(trData[0], "QN");
                            // string.Replace changes every occurrence of the old QN text in the
                            // package. If no QN segment was found, oldQn is empty, Replace throws,
                            // and the catch reports it.
                            var newPkgStr = trData[0].Replace(oldQn, transTime);
                            // The package text changed, so it goes through ReCalCrc before
                            // sending.
                            newPkgStr = PkgFac.ReCalCrc(newPkgStr);
                            SendPkgToDestination(newPkgStr, pkgData.Key, "A003");
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorMsg($"发送分段数据包异常（A003）:{e.Message}\r\n");
                    }
                    Thread.Sleep(10000);
                    try
                    {
                        // An empty slot from the padding in GetGkdPartialDataTransList is skipped,
                        // but the twenty-minute wait still applies.
                        if (!string.IsNullOrWhiteSpace(trData[1]))
                        {
                            var transTime = DateTime.Now.ToString("yyyyMMddHHmm");
                            var oldQn = GetDataPkgValue(trData[1], "QN");
                            var newPkgStr = trData[1].Replace(oldQn, transTime);
                            newPkgStr = PkgFac.ReCalCrc(newPkgStr);
                            SendPkgToDestination(newPkgStr, pkgData.Key, "A006");
                        }
                    }
                    catch (Exception e)
                    {
                        ErrorMsg($"发送分段数据包异常（A006）:{e.Message}\r\n");
                    }
                    //<<<20分钟区间分段
                    Thread.Sleep(1200000);
                }
            }
        }

        /// <summary>
        /// Maps database parameter codes to package names, ignoring case, for example "PM25"
        /// becomes "GKD2.5". Any code not listed becomes plain "GKD".
        /// </summary>
        private string GetConvertedParamName(string dbParamName)
        {
            var returnStr = "GKD";
            switch (dbParamName.ToLower())
            {
                case "pm10":
                    returnStr = "GKD10";
                    break;
                case "pm25":
                    returnStr = "GKD2.5";
                    break;
                case "so2":
                    returnStr = "GKDSO2";
                    break;
                case "o3":
                    returnStr = "GKDO3";
                    break;
                case "no2":
                    returnStr = "GKDNO2";
                    break;
                case "co":
                    returnStr = "GKDCO";
                    break;
            }

            return returnStr;
        }

        /// <summary>
        /// Reads a value from a semicolon-separated package by taking the first segment that
        /// contains key anywhere. For "CN=A001;MN=X" with key "CN" the result is "A001". Missing
        /// keys and any parse exception give an empty string.
        /// </summary>
        private string GetDataPkgValue(string pkg, string key)
        {
            try
            {
                var returnStr = string.Empty;
                var valPkg = pkg.Split(';').FirstOrDefault(p => p.Contains(key));
                if (!string.IsNullOrEmpty(valPkg))
                {
                    // Only the text between the first and second '=' is kept. A segment with no
                    // '=' throws IndexOutOfRange, which the catch turns into an empty string.
                    var valueStr = valPkg.Split('=')[1];
                    if (valueStr.Contains("&&"))
                    {
                        // Text after "&&" is cut off, so a segment "KL=0.50&&" yields "0.50".
                        valueStr = valueStr.Split(new string[] {"&&"},StringSplitOptions.RemoveEmptyEntries)[0];
                    }
                    returnStr = valueStr;
                }
                return returnStr;
            }
            catch (Exception ex)
            {
                ErrorMsg($"解析指令包异常:{ex.Message}\r\n");
                return string.Empty;
            }

        }

        /// <summary>
        /// Turns a station's result code for site commands into a site status. For 9011 an rtn of
        /// "1" gives "3" and anything else "-3". For 9012 the values are "4" and "-4". Other codes
        /// are ignored.
        /// </summary>
        public void UpdateCmdStatus(string tid, string cn, string rtn)
        {
            try
            {
                switch (cn)
                {
                    case "9011":
                        _siteCmdCtrl.UpdateSiteCmdStatus(tid, "1", rtn == "1" ? "3" : "-3");
                        break;
                    case "9012":
                        _siteCmdCtrl.UpdateSiteCmdStatus(tid, "1", rtn == "1" ? "4" : "-4");
                        break;
                    default:
                        break;
                }
            }
            catch (Exception exception)
            {
                // Unlike the rest of the class, this failure goes to the console and not through
                // TransMngError.
                Console.WriteLine(exception);
                
            }
        }

        #endregion
    }
}
