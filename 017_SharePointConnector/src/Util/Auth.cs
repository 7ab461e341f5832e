/*
 * Provides static helpers that run code under the caller's Windows identity and gate uploads on
 * that identity. Impersonate picks an identity, starts impersonation and returns the context,
 * which the caller must later pass to UnImpersonate to return to the process identity. Identity
 * comes from the argument, then the current HTTP request's user, then the ThreadedUploadGrant for
 * the current thread. HasAuthenticatedWindowsIdentity and AuthorizeUpload read only the current
 * request's user, and AuthorizeUpload turns a failed check into a 401 response.
 */
using System;
using System.Security.Principal;
using System.Web;
using MeldaRix.Libraries.Logging;

using MeldaRix.StorageCenter.Web.Shared.Authentication;
using Microsoft.Extensions.Logging;

namespace SharePointConnector.Util
{
    /// <summary>
    /// Has a protected constructor and only static members, so it is used without an instance.
    /// </summary>
    public class Auth
    {
        protected Auth() { }

        internal const string CookieName = "SPConnector_AuthId";
        private static readonly ILogger<Auth> _logger = new SzcLogger<Auth>();
        internal const string CredentialsContextKey = "SPConnector.ValidatedCredentials";

        /// <summary>
        /// The identity is chosen in this order: the argument if it is a WindowsIdentity, else the
        /// request's Windows user, else the thread grant's identity. The grant is used only when no
        /// argument was passed at all, so a non-Windows argument falls back to the request user and
        /// nothing further. If none is authenticated, it throws before impersonating.
        /// </summary>
        public static WindowsImpersonationContext Impersonate(IIdentity identity = null)
        {
            var userName = WindowsIdentity.GetCurrent().Name;
            _logger.LogDebug("Identity before impersonation: " + userName);

            // use passed in identity if possible, otherwise use current (from HttpContext.Current)
            var info = identity as WindowsIdentity
                       ?? HttpContext.Current?.User?.Identity as WindowsIdentity;

            var threadGrant = ThreadedUploadGrant.Current;

            if (!ThreadedUploadGrant.IsAuthenticated(info) && identity == null && threadGrant != null)
                info = threadGrant.Identity;

            if (!ThreadedUploadGrant.IsAuthenticated(info))
                throw new InvalidOperationException("Authenticated Windows identity required for impersonation.");

            var wic = info.Impersonate();
            userName = WindowsIdentity.GetCurrent().Name;
            return wic;
        }

        /// <summary>
        /// A null context is accepted and nothing is undone, so this can sit in a finally block
        /// even when Impersonate threw.
        /// </summary>
        public static void UnImpersonate(WindowsImpersonationContext context)
        {
            var userName = WindowsIdentity.GetCurrent().Name;
            context?.Undo();
            userName = WindowsIdentity.GetCurrent().Name;
            _logger.LogDebug("Identity after unimpersonation: " + userName);
        }

        /// <summary>
        /// The token checks reject an identity whose handle is already closed or invalid, even if
        /// it still reports IsAuthenticated.
        /// </summary>
        public static bool HasAuthenticatedWindowsIdentity()
        {
            var identity = HttpContext.Current?.User?.Identity as WindowsIdentity;

            return identity != null
                   && identity.IsAuthenticated
                   && identity.User != null
                   && !identity.AccessToken.IsClosed
                   && !identity.AccessToken.IsInvalid;
        }

        /// <summary>
        /// Must run inside a request, because on failure it writes the 401 status to the current
        /// response before returning false.
        /// </summary>
        internal static bool AuthorizeUpload()
        {
            if (HasAuthenticatedWindowsIdentity())
                return true;

            _logger.LogWarning("Upload rejected: authenticated Windows identity required.");
            HttpContext.Current.Response.StatusCode = 401;
            return false;
        }
    }
}
