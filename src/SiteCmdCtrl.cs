using System;
using System.Collections.Generic;
using System.ServiceModel;
using System.Threading;
using Model;
using Newtonsoft.Json;
using TelviRen.CmdTransReference;

namespace TelviRen
{
    /// <summary>
    /// Polls the RemoteCmdService web service every 10 s for site commands and reports their
    /// status back to it.
    /// </summary>
    public class SiteCmdCtrl
    {
        public delegate void SiteCmdRefreshed(List<SiteCmdModel> sendCmd);

        public event SiteCmdRefreshed RemoteCmdRefreshed;

        private readonly RemoteCmdServiceSoapClient _client;

        public SiteCmdCtrl(string remoteCmdWsUrl)
        {
            // BasicHttpBinding has no transport security by default, so an https URL is rejected.
            _client = new RemoteCmdServiceSoapClient(new BasicHttpBinding(), new EndpointAddress(remoteCmdWsUrl));
            new Thread(() =>
            {
                while (true)
                {
                    // The first poll comes 10 s after construction.
                    Thread.Sleep(10000);
                    try
                    {
                        var cmdList = JsonConvert.DeserializeObject<List<SiteCmdModel>>(_client.GetRemoteCmdList());
                        // Handlers run on this polling thread. An exception from a handler is
                        // caught and printed like a failed poll.
                        if (cmdList != null && cmdList.Count > 0)
                            RemoteCmdRefreshed?.Invoke(cmdList);
                    }
                    catch (Exception exception)
                    {
                        Console.WriteLine($"Site command poll failed: {exception.Message}");
                    }
                }
            }) { IsBackground = true }.Start();
        }

        public bool UpdateSiteCmdStatus(string tid, string exeStat, string exeResult)
        {
            // Faults and network errors from the service reach the caller, because nothing here
            // catches them.
            return _client.UpdateCMDStatus(tid, exeStat, exeResult);
        }
    }
}
