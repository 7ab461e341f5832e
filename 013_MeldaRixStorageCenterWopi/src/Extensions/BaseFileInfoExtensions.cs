/*
 * Converts a BaseFileInfo into a log-state dictionary of permission flags, identifiers, size and
 * request metadata, then merges in fields the caller supplies; it follows the same pattern as the
 * container and ecosystem versions, with many more fields.
 */
using System.Collections.Generic;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

namespace MeldaRix.StorageCenter.Wopi.Extensions;

public static class BaseFileInfoExtensions
{
    public static IDictionary<string, object> ToLogState(this BaseFileInfo fileInfo,
        IDictionary<string, object>? additionalFields = null)
    {
        var logState = new Dictionary<string, object>();
        if (fileInfo != null)
        {
            logState.Add("CanUserEdit", fileInfo.CanUserEdit);
            logState.Add("CoauthEnabled", fileInfo.CoauthEnabled);
            logState.Add("BlockDownloadAndPrint", fileInfo.BlockDownloadAndPrint);
            logState.Add("ZoneId", fileInfo.ZoneId);
            // MeldaRixUrl here and FileDirectDownloadUrl below go through LogRedaction.RedactUrl
            // instead of being logged raw.
            logState.Add("MeldaRixUrl", LogRedaction.RedactUrl(fileInfo.MeldaRixUrl));
            logState.Add("SupportsCICO", fileInfo.SupportsCICO);
            logState.Add("WopiAction", fileInfo.WopiAction);
            logState.Add("CanUserRename", fileInfo.CanUserRename);
            logState.Add("MeldaRixControlPlane", fileInfo.MeldaRixControlPlane);
            logState.Add("UserId", fileInfo.UserId);
            logState.Add("FolderId", fileInfo.FolderId);
            logState.Add("FileHash", fileInfo.FileHash);
            logState.Add("FileDirectDownloadUrl", LogRedaction.RedactUrl(fileInfo.FileDirectDownloadUrl));
            logState.Add("FileId", fileInfo.FileId);
            // Only the extension returned by Utils.GetFileExtension is logged; this method does
            // not add the file name itself.
            logState.Add("FileExtension", Utils.GetFileExtension(fileInfo.FileName));
            logState.Add("DateTimeRequestMade", fileInfo.DateTimeRequestMade);
            logState.Add("FileSizeInBytes", fileInfo.FileSizeInBytes);
            logState.Add("MeldaRixSubDomain", fileInfo.MeldaRixSubDomain);
            logState.Add("MeldaRixCorrelationId", fileInfo.MeldaRixCorrelationId);
            // UserInfo is stored as the object itself, so how it appears depends on how the logger
            // renders that type.
            logState.Add("UserInfo", fileInfo.UserInfo);
        }

        // A null fileInfo leaves only these extras; an extra key that matches a built-in key
        // throws ArgumentException from Dictionary.Add.
        if (additionalFields != null)
        {
            foreach (KeyValuePair<string, object> kvp in additionalFields)
            {
                logState.Add(kvp.Key, kvp.Value);
            }
        }
        return logState;
    }
}
