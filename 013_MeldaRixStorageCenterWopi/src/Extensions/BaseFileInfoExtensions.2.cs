/*
 * Converts file info into a log-state dictionary of about twenty values, logging two of them in a
 * changed form rather than as stored. The download URL goes through WebUtils.RemoveQueryString
 * with "h", and the file name is reduced to what Utils.GetFileExtension returns. Caller-supplied
 * fields are appended afterwards, with the same null handling as the other ToLogState helpers.
 */
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;

namespace MeldaRix.StorageCenter.Wopi.Extensions
{
    public static class BaseFileInfoExtensions
    {
        /// <summary>
        /// Normalizes BaseFileInfo to be slimLog compatible
        /// </summary>
        /// <param name="fileInfo"></param>
        /// <returns></returns>
        public static IDictionary<string, object> ToLogState(this BaseFileInfo fileInfo, IDictionary<string, object>? additionalFields = null)
        {
            var state = new Dictionary<string, object>();
            if (fileInfo != null)
            {
                state.Add("CanUserEdit", fileInfo.CanUserEdit);
                state.Add("CoauthEnabled", fileInfo.CoauthEnabled);
                state.Add("BlockDownloadAndPrint", fileInfo.BlockDownloadAndPrint);
                state.Add("ZoneId", fileInfo.ZoneId);
                state.Add("MeldaRixUrl", fileInfo.MeldaRixUrl);
                state.Add("SupportsCICO", fileInfo.SupportsCICO);
                state.Add("WopiAction", fileInfo.WopiAction);
                state.Add("CanUserRename", fileInfo.CanUserRename);
                state.Add("MeldaRixControlPlane", fileInfo.MeldaRixControlPlane);
                state.Add("UserId", fileInfo.UserId);
                state.Add("FolderId", fileInfo.FolderId);
                state.Add("FileHash", fileInfo.FileHash);
                // The URL is logged only after this call with "h", not in its stored form.
                state.Add("FileDirectDownloadUrl", WebUtils.RemoveQueryString(fileInfo.FileDirectDownloadUrl, "h"));
                state.Add("FileId", fileInfo.FileId);
                // The full FileName is never added; only the result of GetFileExtension appears
                // under "FileExtension".
                state.Add("FileExtension", Utils.GetFileExtension(fileInfo.FileName));
                state.Add("DateTimeRequestMade", fileInfo.DateTimeRequestMade);
                state.Add("FileSizeInBytes", fileInfo.FileSizeInBytes);
                state.Add("MeldaRixSubDomain", fileInfo.MeldaRixSubDomain);
                state.Add("MeldaRixCorrelationId", fileInfo.MeldaRixCorrelationId);
                // UserInfo is stored as the object itself, so what ends up in the log depends on
                // how the logger renders that object.
                state.Add("UserInfo", fileInfo.UserInfo);
            }
            if(additionalFields != null){
                foreach (var field in additionalFields!){
                    // A caller key that repeats one of the keys above, e.g. "FileId", throws
                    // ArgumentException from Add.
                    state.Add(field.Key, field.Value);
                }
            }
            return state;
        }
    }
}
