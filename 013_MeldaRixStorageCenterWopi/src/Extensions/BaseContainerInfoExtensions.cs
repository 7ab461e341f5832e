/*
 * Flattens a BaseContainerInfo into a string-keyed dictionary for structured logging, with both
 * URL fields passed through LogRedaction.RedactUrl, then appends any fields the caller supplies.
 */
using System.Collections.Generic;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

namespace MeldaRix.StorageCenter.Wopi.Extensions;

public static class BaseContainerInfoExtensions
{
    /// <summary>
    /// A null containerInfo yields only the additional fields, and when both are null the result is
    /// an empty dictionary.
    /// </summary>
    public static IDictionary<string, object> ToLogState(this BaseContainerInfo containerInfo,
        IDictionary<string, object>? additionalFields = null)
    {
        var logState = new Dictionary<string, object>();
        if (containerInfo != null)
        {
            logState.Add("DateTimeRequestMade", containerInfo.DateTimeRequestMade);
            logState.Add("OwnerId", containerInfo.OwnerId);
            logState.Add("MeldaRixSubDomain", containerInfo.MeldaRixSubDomain);
            logState.Add("MeldaRixUrl", LogRedaction.RedactUrl(containerInfo.MeldaRixUrl));
            logState.Add("UserCanCreateChildFolders", containerInfo.UserCanCreateChildFolders);
            logState.Add("UserCanCreateChildFile", containerInfo.UserCanCreateChildFile);
            logState.Add("UserCanDeleteFolder", containerInfo.UserCanDeleteFolder);
            logState.Add("UserCanRenameFolder", containerInfo.UserCanRenameFolder);
            logState.Add("WopiEndpoint", LogRedaction.RedactUrl(containerInfo.WopiEndpoint));
            logState.Add("ZoneId", containerInfo.ZoneId);
            logState.Add("MeldaRixCorrelationId", containerInfo.MeldaRixCorrelationId);
        }

        // Extras are added after the info fields and cannot replace them: Dictionary.Add uses the
        // default case-sensitive comparer, so an extra key equal to a built-in one such as
        // "ZoneId" throws ArgumentException.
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
