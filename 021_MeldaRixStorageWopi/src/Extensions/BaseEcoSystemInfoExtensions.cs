/*
 * Turns eco-system and container request info objects into flat key/value dictionaries used as
 * structured log state. Each ToLogState copies a fixed set of properties under their own names,
 * then appends the caller's extra fields, so the result can be handed straight to a logger.
 */
namespace MeldaRix.Storage.Wopi.Extensions {
    using System.Collections.Generic;
    using Models.BaseInfo;
    
    
    public static class BaseEcoSystemInfoExtensions {

        /// <summary>
        /// A null ecoInfo yields a dictionary holding only the additional fields, or an empty one
        /// when those are null too; the method never returns null.
        /// </summary>
        public static IDictionary<string, object> ToLogState(this BaseEcoSystemInfo ecoInfo, IDictionary<string, object> additionalFields = null) {
            var state = new Dictionary<string, object>();
            if (ecoInfo != null) {
                state.Add("DateTimeRequestMade", ecoInfo.DateTimeRequestMade);
                state.Add("OwnerId", ecoInfo.OwnerId);
                state.Add("MeldaRixUrl", ecoInfo.MeldaRixUrl);
                state.Add("ZoneId", ecoInfo.ZoneId);
                state.Add("MeldaRixCorrelationId", ecoInfo.MeldaRixCorrelationId);
            }

            // Add any additional fields.
            if (additionalFields != null) {
                // Dictionary.Add throws ArgumentException on an existing key, so an extra field
                // named like a copied property, such as ZoneId or OwnerId, fails the whole call
                // instead of overwriting the value.
                foreach (var kvp in additionalFields) {
                    state.Add(kvp.Key, kvp.Value);
                }
            }

            return state;
        }
    }

    public static class BaseContainerInfoExtensions {

        /// <summary>
        /// Same shape as the eco-system version, but it also records the sub-domain, the WOPI
        /// endpoint and the four folder permission flags; null input and clashing extra keys behave
        /// the same way.
        /// </summary>
        public static IDictionary<string, object> ToLogState(this BaseContainerInfo containerInfo, IDictionary<string, object> additionalFields = null) {
            var state = new Dictionary<string, object>();
            if (containerInfo != null) {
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
