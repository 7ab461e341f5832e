/*
 * Builds the log-state dictionary for eco-system info from five request-identifying values plus
 * any caller-supplied fields, and returns an empty dictionary when both are null.
 */
using MeldaRix.Storage.Wopi.Models.BaseInfo;

namespace MeldaRix.StorageCenter.Wopi.Extensions
{
    public static class BaseEcoSystemInfoExtensions
    {
        /// <summary>
        /// Normalizes  BaseEcoSystemInfo to be slimLog compatible
        /// </summary>
        /// <param name="ecoInfo"></param>
        /// <returns></returns>
        public static IDictionary<string, object> ToLogState(this BaseEcoSystemInfo ecoInfo, IDictionary<string, object>? additionalFields = null)
        {
            var state = new Dictionary<string, object>();
            if (ecoInfo != null)
            {
                state.Add("DateTimeRequestMade", ecoInfo.DateTimeRequestMade);
                state.Add("OwnerId", ecoInfo.OwnerId);
                state.Add("MeldaRixUrl", ecoInfo.MeldaRixUrl);
                state.Add("ZoneId", ecoInfo.ZoneId);
                state.Add("MeldaRixCorrelationId", ecoInfo.MeldaRixCorrelationId);
            }
            if(additionalFields != null){
                // Entries are added with Add, so an extra key that matches one already present,
                // such as "ZoneId", throws ArgumentException.
                foreach (var field in additionalFields!){
                    state.Add(field.Key, field.Value);
                }
            }
            return state;
        }
    }
}
