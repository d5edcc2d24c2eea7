namespace TelviRen.CmdTransReference {
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(ConfigurationName="CmdTransReference.RemoteCmdServiceSoap")]
    public interface RemoteCmdServiceSoap {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCmdList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetCmdList(string MN, string startTime, string endTime, string cmdType, string stationId, int pageIndex, int pageSize);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetCmdList", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataTable> GetCmdListAsync(string MN, string startTime, string endTime, string cmdType, string stationId, int pageIndex, int pageSize);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AddRemoteCMD", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string AddRemoteCMD(string MN, string startTime, string endTime, string cmdType, string systemCode, string pw, string paramCode, string timeStr);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/AddRemoteCMD", ReplyAction="*")]
        System.Threading.Tasks.Task<string> AddRemoteCMDAsync(string MN, string startTime, string endTime, string cmdType, string systemCode, string pw, string paramCode, string timeStr);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRemoteCmdList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        string GetRemoteCmdList();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRemoteCmdList", ReplyAction="*")]
        System.Threading.Tasks.Task<string> GetRemoteCmdListAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateCMDStatus", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        bool UpdateCMDStatus(string TID, string exeStat, string exeResult);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/UpdateCMDStatus", ReplyAction="*")]
        System.Threading.Tasks.Task<bool> UpdateCMDStatusAsync(string TID, string exeStat, string exeResult);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRemoteDeviceList", ReplyAction="*")]
        [System.ServiceModel.XmlSerializerFormatAttribute(SupportFaults=true)]
        System.Data.DataTable GetRemoteDeviceList(string stationId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/GetRemoteDeviceList", ReplyAction="*")]
        System.Threading.Tasks.Task<System.Data.DataTable> GetRemoteDeviceListAsync(string stationId);
    }
    
    [System.Diagnostics.DebuggerStepThroughAttribute()]
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    public partial class RemoteCmdServiceSoapClient : System.ServiceModel.ClientBase<RemoteCmdServiceSoap>, RemoteCmdServiceSoap {
        
        public RemoteCmdServiceSoapClient() {
        }
        
        public RemoteCmdServiceSoapClient(string endpointConfigurationName) : 
                base(endpointConfigurationName) {
        }
        
        public RemoteCmdServiceSoapClient(string endpointConfigurationName, string remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RemoteCmdServiceSoapClient(string endpointConfigurationName, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(endpointConfigurationName, remoteAddress) {
        }
        
        public RemoteCmdServiceSoapClient(System.ServiceModel.Channels.Binding binding, System.ServiceModel.EndpointAddress remoteAddress) : 
                base(binding, remoteAddress) {
        }
        
        public System.Data.DataTable GetCmdList(string MN, string startTime, string endTime, string cmdType, string stationId, int pageIndex, int pageSize) {
            return base.Channel.GetCmdList(MN, startTime, endTime, cmdType, stationId, pageIndex, pageSize);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetCmdListAsync(string MN, string startTime, string endTime, string cmdType, string stationId, int pageIndex, int pageSize) {
            return base.Channel.GetCmdListAsync(MN, startTime, endTime, cmdType, stationId, pageIndex, pageSize);
        }
        
        public string AddRemoteCMD(string MN, string startTime, string endTime, string cmdType, string systemCode, string pw, string paramCode, string timeStr) {
            return base.Channel.AddRemoteCMD(MN, startTime, endTime, cmdType, systemCode, pw, paramCode, timeStr);
        }
        
        public System.Threading.Tasks.Task<string> AddRemoteCMDAsync(string MN, string startTime, string endTime, string cmdType, string systemCode, string pw, string paramCode, string timeStr) {
            return base.Channel.AddRemoteCMDAsync(MN, startTime, endTime, cmdType, systemCode, pw, paramCode, timeStr);
        }
        
        public string GetRemoteCmdList() {
            return base.Channel.GetRemoteCmdList();
        }
        
        public System.Threading.Tasks.Task<string> GetRemoteCmdListAsync() {
            return base.Channel.GetRemoteCmdListAsync();
        }
        
        public bool UpdateCMDStatus(string TID, string exeStat, string exeResult) {
            return base.Channel.UpdateCMDStatus(TID, exeStat, exeResult);
        }
        
        public System.Threading.Tasks.Task<bool> UpdateCMDStatusAsync(string TID, string exeStat, string exeResult) {
            return base.Channel.UpdateCMDStatusAsync(TID, exeStat, exeResult);
        }
        
        public System.Data.DataTable GetRemoteDeviceList(string stationId) {
            return base.Channel.GetRemoteDeviceList(stationId);
        }
        
        public System.Threading.Tasks.Task<System.Data.DataTable> GetRemoteDeviceListAsync(string stationId) {
            return base.Channel.GetRemoteDeviceListAsync(stationId);
        }
    }
}
