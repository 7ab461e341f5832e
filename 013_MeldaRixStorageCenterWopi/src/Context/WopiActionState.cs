/*
 * Holds the state gathered for one WOPI action, filled in by WopiActionStateFactory.GetState:
 * access token, log id, file id, caller info and request start time.
 */
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    public class WopiActionState : IWopiActionState
    {
        internal const string RequestPropertyName = "ActionState";

        public string AccessToken { get; set; }

        public bool IsPartialAccessToken { get; set; }

        public string DecryptedData { get; set; }

        public string LogId { get; set; }

        public string Id { get; set; }

        public bool IsOfficeOnlineRequest { get; set; }

        /// <summary>
        /// UTC ticks taken when GetState created this state.
        /// </summary>
        public long RequestStartTime { get; set; }

        public string MeldaRixCorrelationId { get; set; }

        public WopiCallerInfo CallerInfo { get; set; }

        public IDictionary<string, object> ActionInfo { get; set; }
    }
}
