/*
 * Holds per-session state tied to a cookie: the Windows owner SID, a fingerprint of the Windows
 * authentication context, the zone user id, and an optional cached username and password. The
 * identity fields are public and are set by the constructor or from a principal. The credential
 * pair is private and is reached only through UpdateCachedCredentials and
 * TryCreateNetworkCredential. Retire discards the credentials and makes later updates and reads
 * fail. All three credential methods take the same lock.
 */
using System;
using System.Net;
using System.Security;
using System.Security.Principal;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.Connector.Web.Shared.SSO;

namespace SharePointConnector
{
    /// <summary>
    /// Session Cookie Attribute
    /// </summary>
    public class SessionCookieAttribute : ISessionCookieAttribute
    {
        /// <summary>
        /// Once stored, this SecureString belongs to this object; it is disposed when replaced or
        /// on retirement.
        /// </summary>
        private SecureString _cachedPassword;
        /// <summary>
        /// Set only by Retire and never cleared.
        /// </summary>
        private bool _retired;
        /// <summary>
        /// Guards the password, the username and the retired flag together.
        /// </summary>
        private readonly object _sync = new object();

        public string OwnerSid { get; set; } = string.Empty;

        public string AuthContextFingerprint { get; set; } = string.Empty;

        private string _cachedUsername = string.Empty;

        public string ZoneUserId { get; set; } = string.Empty;

        public SessionCookieAttribute()
        {
        }

        public SessionCookieAttribute(string ownerSid, string authContextFingerprint, string zoneUserId)
        {
            this.OwnerSid = ownerSid;
            this.AuthContextFingerprint = authContextFingerprint;
            this.ZoneUserId = zoneUserId;
        }

        /// <summary>
        /// Update session cookie attribute
        /// </summary>
        /// <param name="principal">Principal i.e, AD User identiy</param>
        /// <param name="zoneUserId">User id of zone </param>
        public void SetSessionCookieAttribute(IPrincipal principal, string zoneUserId)
        {
            // A null or non-Windows principal leaves OwnerSid empty rather than null; the
            // fingerprint below follows the same rule.
            this.OwnerSid = (principal?.Identity as WindowsIdentity)?.User?.Value ?? string.Empty;
            var windowsIdentity = principal?.Identity as WindowsIdentity;
            // The fingerprint is computed from the identity's token and authentication type.
            this.AuthContextFingerprint = windowsIdentity != null
                ? WindowsAuthContextFingerprint.Compute(windowsIdentity.Token, windowsIdentity.AuthenticationType)
                : string.Empty;
            this.ZoneUserId = zoneUserId;
        }

        /// <summary>
        /// Update cached credentials
        /// </summary>
        /// <param name="username">Username</param>
        /// <param name="password">Password</param>
        public void UpdateCachedCredentials(
            string username, SecureString password)
        {
            lock (this._sync)
            {
                if (this._retired)
                {
                    // The caller hands over the password, so it is disposed here even though it is
                    // not stored.
                    password.Dispose();
                    return;
                }
                // The previous password is disposed before the new one replaces it.
                this._cachedPassword?.Dispose();
                this._cachedUsername = username;
                this._cachedPassword = password;
            }
        }

        /// <summary>
        /// Try create network credential
        /// </summary>
        /// <param name="credential">Network Credential</param>
        public bool TryCreateNetworkCredential(out NetworkCredential credential)
        {
            lock (this._sync)
            {
                if (this._retired)
                {
                    credential = null;
                    return false;
                }
                // A live object with no cached password returns true with a null credential, so
                // callers must check the credential as well as the result.
                credential = null;
                if (this._cachedPassword != null)
                {
                    // The credential is built from a copy, and that copy is disposed when the
                    // using block ends, so the cached SecureString is never handed out.
                    using (var secure = this._cachedPassword.Copy())
                    {
                        credential = new NetworkCredential(
                            this._cachedUsername, secure);
                    }
                }
                return true;
            }
        }

        /// <summary>
        /// Retire session cookie attribute
        /// </summary>
        public void Retire()
        {
            // Runs under the same lock as the other credential methods, so an update or read in
            // progress finishes before retirement takes effect.
            lock (this._sync)
            {
                this._retired = true;
                this._cachedPassword?.Dispose();
                this._cachedPassword = null;
                this._cachedUsername = string.Empty;
            }
        }
    }
}
