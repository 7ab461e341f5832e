// The rest of the generated WCF client for the check-in/check-out host (Reference.cs holds CICOStatusCode and the
// contract): the data contracts its operations carry and the client class, in the wire form of 025's service
// (data contract namespace of CICOHostLibrary.Model, members as the service names them).
namespace CICOHostLibrary.Model {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="Request", Namespace="http://schemas.datacontract.org/2004/07/CICOHostLibrary.Model")]
    public partial class Request : object {
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public byte[] AuthTag { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public byte[] EncryptedData { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public byte[] InitVector { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="LockedFileInfo", Namespace="http://schemas.datacontract.org/2004/07/CICOHostLibrary.Model")]
    public partial class LockedFileInfo : object {
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.DateTime ExpirationDate { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string FilePath { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.DateTime LockedTime { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string UserId { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public string UserName { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CICORequestsPayload", Namespace="http://schemas.datacontract.org/2004/07/CICOHostLibrary.Model")]
    public partial class CICORequestsPayload : object {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string FilePath { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string OldFilePath { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string Owner { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ParentPath { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string SFUserId { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool TemporaryOperation { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public System.DateTime TimeStamp { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseOfboolean", Namespace="http://schemas.datacontract.org/2004/07/CICOHostLibrary.Model")]
    public partial class ResponseOfboolean : object {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public bool Data { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public bool Success { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public CICOHostLibrary.Model.CICOStatusCode ciCoStatusCode { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseOfLockedFileInfoP2WqdawK", Namespace="http://schemas.datacontract.org/2004/07/CICOHostLibrary.Model")]
    public partial class ResponseOfLockedFileInfo_P2WqdawK : object {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public CICOHostLibrary.Model.LockedFileInfo Data { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public bool Success { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public CICOHostLibrary.Model.CICOStatusCode ciCoStatusCode { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj", Namespace="http://schemas.datacontract.org/2004/07/CICOHostLibrary.Model")]
    public partial class ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj : object {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public System.Collections.Generic.Dictionary<string, CICOHostLibrary.Model.LockedFileInfo> Data { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public bool Success { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public CICOHostLibrary.Model.CICOStatusCode ciCoStatusCode { get; set; }
    }
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="ResponseOfCICORequestsPayloadP2WqdawK", Namespace="http://schemas.datacontract.org/2004/07/CICOHostLibrary.Model")]
    public partial class ResponseOfCICORequestsPayload_P2WqdawK : object {
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public CICOHostLibrary.Model.CICORequestsPayload Data { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public string ErrorMessage { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute(IsRequired=true)]
        public bool Success { get; set; }
        
        [System.Runtime.Serialization.DataMemberAttribute()]
        public CICOHostLibrary.Model.CICOStatusCode ciCoStatusCode { get; set; }
    }
}


[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public interface ICICOHostServiceChannel : ICICOHostService, System.ServiceModel.IClientChannel {
}

[System.Diagnostics.DebuggerStepThroughAttribute()]
[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
public partial class CICOHostServiceClient : System.ServiceModel.ClientBase<ICICOHostService>, ICICOHostService {
    
    public CICOHostServiceClient(string endpointConfigurationName, string remoteAddress) : 
            base(endpointConfigurationName, remoteAddress) {
    }
    
    public CICOHostLibrary.Model.ResponseOfLockedFileInfo_P2WqdawK LockFile(CICOHostLibrary.Model.Request request) {
        return base.Channel.LockFile(request);
    }
    
    public System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfLockedFileInfo_P2WqdawK> LockFileAsync(CICOHostLibrary.Model.Request request) {
        return base.Channel.LockFileAsync(request);
    }
    
    public CICOHostLibrary.Model.ResponseOfboolean UnlockFile(CICOHostLibrary.Model.Request request) {
        return base.Channel.UnlockFile(request);
    }
    
    public System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfboolean> UnlockFileAsync(CICOHostLibrary.Model.Request request) {
        return base.Channel.UnlockFileAsync(request);
    }
    
    public CICOHostLibrary.Model.ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj GetCheckedOutFiles(CICOHostLibrary.Model.Request request) {
        return base.Channel.GetCheckedOutFiles(request);
    }
    
    public System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj> GetCheckedOutFilesAsync(CICOHostLibrary.Model.Request request) {
        return base.Channel.GetCheckedOutFilesAsync(request);
    }
    
    public CICOHostLibrary.Model.ResponseOfLockedFileInfo_P2WqdawK GetLockedFileInfo(CICOHostLibrary.Model.Request request) {
        return base.Channel.GetLockedFileInfo(request);
    }
    
    public System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfLockedFileInfo_P2WqdawK> GetLockedFileInfoAsync(CICOHostLibrary.Model.Request request) {
        return base.Channel.GetLockedFileInfoAsync(request);
    }
    
    public CICOHostLibrary.Model.ResponseOfboolean UnlockFileWithServiceAccount(CICOHostLibrary.Model.Request request) {
        return base.Channel.UnlockFileWithServiceAccount(request);
    }
    
    public System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfboolean> UnlockFileWithServiceAccountAsync(CICOHostLibrary.Model.Request request) {
        return base.Channel.UnlockFileWithServiceAccountAsync(request);
    }
    
    public CICOHostLibrary.Model.ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj ReleaseLocksForFolderOps(CICOHostLibrary.Model.Request request) {
        return base.Channel.ReleaseLocksForFolderOps(request);
    }
    
    public System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj> ReleaseLocksForFolderOpsAsync(CICOHostLibrary.Model.Request request) {
        return base.Channel.ReleaseLocksForFolderOpsAsync(request);
    }
    
    public CICOHostLibrary.Model.ResponseOfboolean IsAlive(CICOHostLibrary.Model.Request request) {
        return base.Channel.IsAlive(request);
    }
    
    public System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfboolean> IsAliveAsync(CICOHostLibrary.Model.Request request) {
        return base.Channel.IsAliveAsync(request);
    }
    
    public CICOHostLibrary.Model.ResponseOfCICORequestsPayload_P2WqdawK GetCicoRequestsPayload() {
        return base.Channel.GetCicoRequestsPayload();
    }
    
    public System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfCICORequestsPayload_P2WqdawK> GetCicoRequestsPayloadAsync() {
        return base.Channel.GetCicoRequestsPayloadAsync();
    }
}
