namespace FlowRemoteClient.FlowRemoteService {
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
    [System.ServiceModel.ServiceContractAttribute(Namespace="http://www.vendor.example/compose/services/FlowRemoteService", ConfigurationName="FlowRemoteService.IFlowRemoteService")]
    public interface IFlowRemoteService {
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetService" +
            "Version", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetServ" +
            "iceVersionResponse")]
        string GetServiceVersion();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetService" +
            "Version", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetServ" +
            "iceVersionResponse")]
        System.Threading.Tasks.Task<string> GetServiceVersionAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetFileDow" +
            "nloadUrl", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetFile" +
            "DownloadUrlResponse")]
        string GetFileDownloadUrl();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetFileDow" +
            "nloadUrl", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetFile" +
            "DownloadUrlResponse")]
        System.Threading.Tasks.Task<string> GetFileDownloadUrlAsync();
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Register", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/RegisterRes" +
            "ponse")]
        ClientInfo Register(string licenseKey, string publicKey, string publicKeyType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Register", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/RegisterRes" +
            "ponse")]
        System.Threading.Tasks.Task<ClientInfo> RegisterAsync(string licenseKey, string publicKey, string publicKeyType);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetConfigu" +
            "ration", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetCo" +
            "nfigurationResponse")]
        ClientConfiguration GetConfiguration(int clientId, string clientCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetConfigu" +
            "ration", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetCo" +
            "nfigurationResponse")]
        System.Threading.Tasks.Task<ClientConfiguration> GetConfigurationAsync(int clientId, string clientCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetResult" +
            "Sets", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetResul" +
            "tSetsResponse")]
        ResultSet[] GetResultSets(int clientId, string clientCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetResult" +
            "Sets", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/GetResul" +
            "tSetsResponse")]
        System.Threading.Tasks.Task<ResultSet[]> GetResultSetsAsync(int clientId, string clientCode);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Commit", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/CommitRe" +
            "sponse")]
        void Commit(int clientId, string clientCode, string resultSetKeys);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Commit", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/CommitRe" +
            "sponse")]
        System.Threading.Tasks.Task CommitAsync(int clientId, string clientCode, string resultSetKeys);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/CommitFil" +
            "e", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Commit" +
            "FileResponse")]
        void CommitFile(int clientId, string clientCode, int wizardId, int resultSetId, int fileId, int fileVersionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/CommitFil" +
            "e", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Commit" +
            "FileResponse")]
        System.Threading.Tasks.Task CommitFileAsync(int clientId, string clientCode, int wizardId, int resultSetId, int fileId, int fileVersionId);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/ReportFil" +
            "eError", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Repo" +
            "rtFileErrorResponse")]
        void ReportFileError(int remoteClientId, string clientCode, int wizardId, int resultSetId, int fileId, int fileVersionId, int errorCode, string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/ReportFil" +
            "eError", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Repo" +
            "rtFileErrorResponse")]
        System.Threading.Tasks.Task ReportFileErrorAsync(int remoteClientId, string clientCode, int wizardId, int resultSetId, int fileId, int fileVersionId, int errorCode, string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/ReportErr" +
            "or", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Report" +
            "ErrorResponse")]
        void ReportError(int clientId, string clientCode, int wizardId, int resultSetId, int fileId, int errorCode, string errorMessage);
        
        [System.ServiceModel.OperationContractAttribute(Action="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/ReportErr" +
            "or", ReplyAction="http://www.vendor.example/compose/services/FlowRemoteService/IFlowRemoteService/Report" +
            "ErrorResponse")]
        System.Threading.Tasks.Task ReportErrorAsync(int clientId, string clientCode, int wizardId, int resultSetId, int fileId, int errorCode, string errorMessage);
    }
}
