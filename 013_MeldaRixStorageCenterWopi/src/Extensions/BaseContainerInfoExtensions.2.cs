/*
 * Turns a container info object into a string-keyed dictionary for structured logging, then merges
 * in any fields the caller supplies. If the container is null, the result holds only the
 * additional fields. If both are null, the result is an empty dictionary.
 */
using MeldaRix.Storage.Wopi.Models.BaseInfo;

namespace MeldaRix.StorageCenter.Wopi.Extensions
{
    public static class BaseContainerInfoExtensions
    {
        /// <summary>
        /// Normalizes BaseContainerInfo to be slimLog compatible
        /// </summary>
        /// <param name="containerInfo"></param>
        /// <returns></returns>
        public static IDictionary<string, object> ToLogState(this BaseContainerInfo containerInfo, IDictionary<string, object>? additionalFields = null)
        {
            var state = new Dictionary<string, object>();
            // The receiver of an extension method can be null, so calling this on a null reference
            // does not throw here; the container keys are simply skipped.
            if (containerInfo != null)
            {
                state.Add("DateTimeRequestMade", containerInfo.DateTimeRequestMade);
                state.Add("OwnerId", containerInfo.OwnerId);
                state.Add("MeldaRixSubDomain", containerInfo.MeldaRixSubDomain);
                state.Add("MeldaRixUrl", containerInfo.MeldaRixUrl);
                state.Add("UserCanCreateChildFolders", containerInfo.UserCanCreateChildFolders);
                state.Add("UserCanCreateChildFile", containerInfo.UserCanCreateChildFile);
                state.Add("UserCanDeleteFolder", containerInfo.UserCanDeleteFolder);
                state.Add("UserCanRenameFolder", containerInfo.UserCanRenameFolder);
                state.Add("WopiEndpoint", containerInfo.WopiEndpoint);
                state.Add("ZoneId", containerInfo.ZoneId);
                state.Add("MeldaRixCorrelationId", containerInfo.MeldaRixCorrelationId);
            }
            // Dictionary.Add throws ArgumentException on a duplicate key, so an additional field
            // named like a container key, e.g. "OwnerId", makes the whole call throw instead of
            // overriding the value.
            if(additionalFields != null){
                foreach (var field in additionalFields!){
                    state.Add(field.Key, field.Value);
                }
            }
            return state;
        }
    }
}
