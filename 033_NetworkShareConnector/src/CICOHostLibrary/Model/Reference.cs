namespace CICOHostLibrary.Model {
    using System.Runtime.Serialization;
    using System;
    
    
    [System.CodeDom.Compiler.GeneratedCodeAttribute("System.Runtime.Serialization", "4.0.0.0")]
    [System.Runtime.Serialization.DataContractAttribute(Name="CICOStatusCode", Namespace="http://schemas.datacontract.org/2004/07/CICOHostLibrary.Model")]
    public enum CICOStatusCode : int {
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        Success = 0,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        GeneralFailure = 1,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        DirectoryMissing = 2,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        EmptyParameterPassed = 3,
        
        [System.Runtime.Serialization.EnumMemberAttribute()]
        LockedByDifferentUser = 4,
    }
}


[System.CodeDom.Compiler.GeneratedCodeAttribute("System.ServiceModel", "4.0.0.0")]
[System.ServiceModel.ServiceContractAttribute(ConfigurationName="ICICOHostService")]
public interface ICICOHostService {
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/LockFile", ReplyAction="http://tempuri.org/ICICOHostService/LockFileResponse")]
    CICOHostLibrary.Model.ResponseOfLockedFileInfo_P2WqdawK LockFile(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/LockFile", ReplyAction="http://tempuri.org/ICICOHostService/LockFileResponse")]
    System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfLockedFileInfo_P2WqdawK> LockFileAsync(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/UnlockFile", ReplyAction="http://tempuri.org/ICICOHostService/UnlockFileResponse")]
    CICOHostLibrary.Model.ResponseOfboolean UnlockFile(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/UnlockFile", ReplyAction="http://tempuri.org/ICICOHostService/UnlockFileResponse")]
    System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfboolean> UnlockFileAsync(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/GetCheckedOutFiles", ReplyAction="http://tempuri.org/ICICOHostService/GetCheckedOutFilesResponse")]
    CICOHostLibrary.Model.ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj GetCheckedOutFiles(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/GetCheckedOutFiles", ReplyAction="http://tempuri.org/ICICOHostService/GetCheckedOutFilesResponse")]
    System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj> GetCheckedOutFilesAsync(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/GetLockedFileInfo", ReplyAction="http://tempuri.org/ICICOHostService/GetLockedFileInfoResponse")]
    CICOHostLibrary.Model.ResponseOfLockedFileInfo_P2WqdawK GetLockedFileInfo(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/GetLockedFileInfo", ReplyAction="http://tempuri.org/ICICOHostService/GetLockedFileInfoResponse")]
    System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfLockedFileInfo_P2WqdawK> GetLockedFileInfoAsync(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/UnlockFileWithServiceAccount", ReplyAction="http://tempuri.org/ICICOHostService/UnlockFileWithServiceAccountResponse")]
    CICOHostLibrary.Model.ResponseOfboolean UnlockFileWithServiceAccount(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/UnlockFileWithServiceAccount", ReplyAction="http://tempuri.org/ICICOHostService/UnlockFileWithServiceAccountResponse")]
    System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfboolean> UnlockFileWithServiceAccountAsync(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/ReleaseLocksForFolderOps", ReplyAction="http://tempuri.org/ICICOHostService/ReleaseLocksForFolderOpsResponse")]
    CICOHostLibrary.Model.ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj ReleaseLocksForFolderOps(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/ReleaseLocksForFolderOps", ReplyAction="http://tempuri.org/ICICOHostService/ReleaseLocksForFolderOpsResponse")]
    System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfArrayOfKeyValueOfstringLockedFileInfozBKAl4mluHEDJ7Dj> ReleaseLocksForFolderOpsAsync(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/IsAlive", ReplyAction="http://tempuri.org/ICICOHostService/IsAliveResponse")]
    CICOHostLibrary.Model.ResponseOfboolean IsAlive(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/IsAlive", ReplyAction="http://tempuri.org/ICICOHostService/IsAliveResponse")]
    System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfboolean> IsAliveAsync(CICOHostLibrary.Model.Request request);
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/GetCicoRequestsPayload", ReplyAction="http://tempuri.org/ICICOHostService/GetCicoRequestsPayloadResponse")]
    CICOHostLibrary.Model.ResponseOfCICORequestsPayload_P2WqdawK GetCicoRequestsPayload();
    
    [System.ServiceModel.OperationContractAttribute(Action="http://tempuri.org/ICICOHostService/GetCicoRequestsPayload", ReplyAction="http://tempuri.org/ICICOHostService/GetCicoRequestsPayloadResponse")]
    System.Threading.Tasks.Task<CICOHostLibrary.Model.ResponseOfCICORequestsPayload_P2WqdawK> GetCicoRequestsPayloadAsync();
}
