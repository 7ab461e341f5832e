using Newtonsoft.Json;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication
{
    /// <summary>
    /// Authenticated-session record.
    /// The opaque cookie value is only a lookup key; it is deliberately stored server-side
    /// so that client-editable cookies cannot confer a different identity.
    /// </summary>
    public class CifsSessionCookie
    {
        /// <summary>
        /// Compared with the caller's SID on every request, so a key is reused only by the SID it
        /// was issued to.
        /// </summary>
        public string OwnerSid { get; init; } = string.Empty;

        /// <summary>
        /// Fingerprint of the verified Windows authentication context under which this key
        /// was issued. A fingerprint must not be treated as a secret.
        /// </summary>
        public string AuthContextFingerprint { get; init; } = string.Empty;

        /// <summary>
        /// Settable because it is filled in after the session is cached; empty until a ZUID lookup
        /// runs.
        /// </summary>
        public string ZoneUserId { get; set; } = string.Empty;
    }
}
