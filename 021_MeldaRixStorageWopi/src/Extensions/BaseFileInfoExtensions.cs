/*
 * Flattens a file request's info into a dictionary of log fields, reducing some values first: the
 * direct download URL loses its h query parameter, and the file name is logged only as its
 * extension through Utils.GetFileExtension.
 */
namespace MeldaRix.Storage.Wopi.Extensions {
    using System.Collections.Generic;
    using System.Web;
    using System.Web.Http.Controllers;
    using MeldaRix.Storage.Wopi.Models.BaseInfo;
    using MeldaRix.Storage.Wopi.Server.BusinessLogic;
    
    public static class BaseFileInfoExtensions {

        /// <summary>
        /// Returns an empty dictionary for a null fileInfo with no extra fields; extra fields are
        /// appended after the copied properties, and Dictionary.Add throws ArgumentException if one
        /// reuses a key such as FileId.
        /// </summary>
        public static IDictionary<string, object> ToLogState(this BaseFileInfo fileInfo, IDictionary<string, object> additionalFields = null) {
            var state = new Dictionary<string, object>();
            if (fileInfo != null) {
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
                // The URL goes through RemoveQueryString("h"), so that query parameter is left out
                // of the log entry.
                state.Add("FileDirectDownloadUrl", fileInfo.FileDirectDownloadUrl.RemoveQueryString("h"));
                state.Add("FileId", fileInfo.FileId);
                state.Add("FileExtension", Utils.GetFileExtension(fileInfo.FileName));
                state.Add("DateTimeRequestMade", fileInfo.DateTimeRequestMade);
                state.Add("FileSizeInBytes", fileInfo.FileSizeInBytes);
                state.Add("MeldaRixSubDomain", fileInfo.MeldaRixSubDomain);
                state.Add("MeldaRixCorrelationId", fileInfo.MeldaRixCorrelationId);
                // If UserInfo is not a string, OnPremWopiLogger drops it when formatting, because
                // only null or string values are written there.
                state.Add("UserInfo", fileInfo.UserInfo);
            }

            // Add any additional fields.
            if (additionalFields != null) {
                foreach (var kvp in additionalFields) {
                    state.Add(kvp.Key, kvp.Value);
                }
            }

            return state;
        }
    }
    
    
}
