/*
 * Builds the structured-log dictionary for a BaseEcoSystemInfo: five ecosystem fields, with
 * MeldaRixUrl redacted through LogRedaction.RedactUrl, followed by any extra fields from the
 * caller.
 */
using System.Collections.Generic;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

namespace MeldaRix.StorageCenter.Wopi.Extensions;

public static class BaseEcoSystemInfoExtensions
{
    public static IDictionary<string, object> ToLogState(this BaseEcoSystemInfo ecoInfo,
        IDictionary<string, object>? additionalFields = null)
    {
        var logState = new Dictionary<string, object>();
        if (ecoInfo != null)
        {
            logState.Add("DateTimeRequestMade", ecoInfo.DateTimeRequestMade);
            logState.Add("OwnerId", ecoInfo.OwnerId);
            logState.Add("MeldaRixUrl", LogRedaction.RedactUrl(ecoInfo.MeldaRixUrl));
            logState.Add("ZoneId", ecoInfo.ZoneId);
            logState.Add("MeldaRixCorrelationId", ecoInfo.MeldaRixCorrelationId);
        }

        // A null info or null extras just leaves that part out, but an extra key that repeats a
        // built-in one such as "OwnerId" makes Dictionary.Add throw.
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
