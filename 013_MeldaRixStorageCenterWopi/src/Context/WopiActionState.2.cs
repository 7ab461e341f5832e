using System.Collections.Generic;

namespace MeldaRix.StorageCenter.Wopi.Context
{
    /// <summary>
    /// Represents as state object which is created for every WOPI action detected
    /// by WopiActionContextFilter
    /// </summary>
    public class WopiActionState
    {
        /// <summary>
        /// Initializes a new instance of the WopiActionState class.
        /// </summary>
        public WopiActionState() { }

        /// <summary>
        /// The name of property used to store this object in the controller context
        /// </summary>
        internal const string RequestPropertyName = "ActionState";

        /// <summary>
        /// The access token parsed from the HTTP request
        /// </summary>
        public string AccessToken { get; set; }

        /// <summary>
        /// True if the access token is partial
        /// </summary>
        public bool IsPartialAccessToken { get; set; }

        /// <summary>
        /// The decrypted data extracted from the access token
        /// </summary>
        public string DecryptedData { get; set; }

        /// <summary>
        /// The log ID to use for this request
        /// </summary>
        public string LogId { get; set; }

        /// <summary>
        /// The file id parsed from the URL
        /// </summary>
        public string Id { get; set; }

        /// <summary>
        /// True of the request is from OOS
        /// </summary>
        public bool IsOfficeOnlineRequest { get; set; }

        /// <summary>
        /// Gets or sets the start time of this request
        /// </summary>
        public long RequestStartTime { get; set; }

        /// <summary>
        /// The Meldarix correlation id, to help with tracing across MeldaRix services.
        /// </summary>
        public string MeldaRixCorrelationId { get; set; }

        /// <summary>
        /// Information about the caller
        /// </summary>
        public WopiCallerInfo CallerInfo { get; set; }

        /// <summary>
        /// Various information related to an action, which can be
        /// logged or properties populated from various sources.
        /// </summary>
        public IDictionary<string, object> ActionInfo { get; set; }
    }
}
