/*
 * Resolves the base URL of the v3 API for the current request, and turns connector session data
 * into an opaque string and back. GetSfApiUrl tries the request's origin header, then its
 * referrer, and finally, in multi-tenant mode, the host of the first known root that has a
 * symbolic-link parent in the request items. Session data is IV and S joined by '|', encrypted to
 * base64 with the caller's key, then made URL-friendly by EncodeId. DeserializeSession runs these
 * steps in reverse, so both sides must use the same key.
 */
using System;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using System.Linq;
using System.Net;
using System.Web;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.Connector.Web.Shared

{
    public static class ConnectorUtils
    {
        
        
        /// <summary>
        /// Shared by every call; GetSfApiUrl uses it to map origins and to build the default base
        /// URL.
        /// </summary>
        private static IMeldaRixAuthService _meldaRixService =
            new MeldaRixAuthService();
        private static readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();
        private const char ConnectorSessionSeparator = '|';

        public static string GetSfApiUrl()
        {
            var httpContext = _httpContext.Request;
            var trustedTLDs = V6Config.Get<StorageCenterOptions>().GetTrustedTLDsList();

            // try form `origin` 
            var origin = httpContext.Origin;
            // An origin counts only if it parses as an absolute URI whose host ends with an entry
            // from GetTrustedTLDsList. It is used only when the mapping service returns a URL
            // different from the origin itself; otherwise the referrer is tried.
            if (!string.IsNullOrEmpty(origin) &&
                Uri.TryCreate(origin, UriKind.Absolute, out var originUri) &&
                trustedTLDs.Any(originUri.Host.EndsWith))
            {
                var url = _meldaRixService.GetV3MappingUrl(origin);
                if (!origin.Equals(url, StringComparison.OrdinalIgnoreCase))
                {
                    return url + "/sf/v3";
                }
            }

            // try from `referrer`
            if (httpContext.UrlReferrer != null && trustedTLDs.Any(httpContext.UrlReferrer.Host.EndsWith))
            {
                // GetLeftPart(Authority) keeps only the scheme, host and port of the referrer, so
                // it is compared with the mapping result the same way as an origin.
                origin = httpContext.UrlReferrer.GetLeftPart(UriPartial.Authority);
                var url = _meldaRixService.GetV3MappingUrl(origin);
                if (!origin.Equals(url, StringComparison.OrdinalIgnoreCase))
                {
                    return url + "/sf/v3";
                }
            }

            // fall to original logic
            string account = null;
            if (Libraries.StorageCenter.Configuration.IsMultiTenant)
            {
                var knownRoots = _httpContext.Items[ConnectorRootHandlerConstants.KEY_knownRoots] as KnownRootsContainer;
                if (knownRoots != null)
                {
                    // FirstOrDefault on a dictionary yields a default pair with a null Value when
                    // nothing matches, which the next check handles.
                    var rootRef = knownRoots.FirstOrDefault(entry => 
                           entry.Value != null && 
                           entry.Value.SymbolicLinkParent != null);
                
                    if (rootRef.Value != null && rootRef.Value.SymbolicLinkParent != null)
                    {
                        account = rootRef.Value.SymbolicLinkParent.Host;
                    }
                }

                // Multi-tenant mode needs an account host, and without one the request fails with
                // a 500 OData error. In single-tenant mode account stays null and is passed on as
                // is.
                if (string.IsNullOrWhiteSpace(account))
                {
                    throw new ODataException(HttpStatusCode.InternalServerError, "Unable to determine MeldaRix URL.");
                }
            }
            
            var sfApiUrl = _meldaRixService.GetMeldaRixV3ApiBaseUrl(account);
            return sfApiUrl;
        }

        /// <summary>
        /// An empty or whitespace value creates a fresh session: a new GUID string is encrypted
        /// with the key and decrypted again by DecryptExtended, whose second and third results
        /// become IV and S. Any other value is decrypted as a serialized session.
        /// </summary>
        public static ConnectorSession GetConnectorSession(string connectorSessionCookieValue, string encryptionKey)
        {
            if (string.IsNullOrWhiteSpace(connectorSessionCookieValue))
            {
                var encryptor = EncryptionService.Instance;
                var salt = System.Guid.NewGuid().ToString();
                var encMsg = encryptor.Encrypt(salt, encryptionKey);
                (_, var iv, var saltBytes) = encryptor.DecryptExtended(encMsg, encryptionKey);
                var newSession = new ConnectorSession
                {
                    IV = iv, 
                    S = saltBytes
                };
                return newSession;
            }

            var session = DeserializeSession(connectorSessionCookieValue, encryptionKey);
            return session;
        }

        /// <summary>
        /// A null session serializes to an empty string, which GetConnectorSession treats as absent
        /// and replaces with a new session.
        /// </summary>
        public static string SerializeSession(ConnectorSession session, string encryptionKey)
        {
            if (session == null)
            {
                return string.Empty;
            }
            // Base64 never contains '|', so the separator splits the two parts unambiguously when
            // the value is read back.
            var wholeThing = string.Format("{0}{1}{2}", session.IV.ToBase64(), ConnectorSessionSeparator,
                session.S.ToBase64());
            var protectedSession = ProtectSession(wholeThing, encryptionKey);
            var encodedSession = EncodeId(protectedSession);
            return encodedSession;
        }

        /// <summary>
        /// Maps '/', '+' and '=' to '!', '-' and '_', so "ab/c+d==" becomes "ab!c-d__", then
        /// URI-escapes the result. Base64 uses none of the three substitutes, so DecodeId can
        /// reverse the mapping exactly.
        /// </summary>
        public static string EncodeId(string base64)
        {
            if (string.IsNullOrEmpty(base64))
            {
                return string.Empty;
            }
            var escaped = Uri.EscapeUriString(base64.Replace('/', '!').Replace('+', '-').Replace('=', '_'));
            return escaped;
        }

        public static string DecodeId(string encodedBase64)
        {
            if (string.IsNullOrEmpty(encodedBase64))
            {
                return string.Empty;
            }
            // Unescaping runs first, undoing the escaping that EncodeId applied last.
            encodedBase64 = Uri.UnescapeDataString(encodedBase64);
            var decodedBase64 = encodedBase64.Replace('!', '/').Replace('-', '+').Replace('_', '=');
            return decodedBase64;
        }

        #region Private Helpers

        private static ConnectorSession DeserializeSession(string value, string encryptionKey)
        {
            var decodedValue = DecodeId(value);
            var unprotectedSession = EncryptionService.Instance.DecryptFromBase64(decodedValue, encryptionKey);
            // Element 0 is the IV and element 1 is S, in the order SerializeSession wrote them; a
            // value without the separator has no element 1 and throws when it is indexed.
            var decodedElements = unprotectedSession.Split(ConnectorSessionSeparator);
            var session = new ConnectorSession
            {
                IV = decodedElements[0].FromBase64(),
                S = decodedElements[1].FromBase64()
            };
            return session;
        }

        private static string ProtectSession(string sessionId, string encryptionKey)
        {
            var protectedSessionId = EncryptionService.Instance.EncryptToBase64(sessionId, encryptionKey);
            return protectedSessionId;
        }
        #endregion
    }
}
