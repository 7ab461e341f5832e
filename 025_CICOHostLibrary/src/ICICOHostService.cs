using CICOHostLibrary.Model;
using System.Collections.Generic;
using System.ServiceModel;

namespace CICOHostLibrary
{
    /// <summary>
    /// WCF contract of the check-in/check-out host; the network-share connector is its client
    /// (operation names and the default tempuri.org namespace are the ones its proxy sends).
    /// </summary>
    [ServiceContract]
    public interface ICICOHostService
    {
        [OperationContract]
        Response<LockedFileInfo> LockFile(Request request);

        [OperationContract]
        Response<bool> UnlockFile(Request request);

        [OperationContract]
        Response<Dictionary<string, LockedFileInfo>> GetCheckedOutFiles(Request request);

        [OperationContract]
        Response<LockedFileInfo> GetLockedFileInfo(Request request);

        [OperationContract]
        Response<bool> UnlockFileWithServiceAccount(Request request);

        [OperationContract]
        Response<Dictionary<string, LockedFileInfo>> ReleaseLocksForFolderOps(Request request);

        [OperationContract]
        Response<bool> IsAlive(Request request);
    }
}
