/*
 * Resolves the API base URL for outgoing calls and creates, encodes and decodes the encrypted
 * connector-session string. GetSfApiUrl uses the tenant URL in multi-tenant mode and otherwise the
 * zone URL from the auth service; a failed lookup becomes an ODataException with status 500. A
 * session is its two byte arrays joined by '|', encrypted to Base64 and made URL-friendly by
 * EncodeId. DeserializeSession reverses these steps through DecodeId, so both directions must be
 * given the same encryption key.
 */
using System;
using System.Net;

using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.V3APIUtils;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Connector.Web.Shared.MultiTenant;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;

namespace MeldaRix.StorageCenter.Connector.Web.Shared;

public static class ConnectorUtils
{
    private static readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();
    private static IMeldaRixAuthService _meldaRixService = new MeldaRixAuthService();
    private const char ConnectorSessionSeparator = '|';

    public static string GetSfApiUrl()
    {
        // In multi-tenant mode the URL comes from the tenant bound to the current user, not from
        // the zone.
        if (!Configuration.IsMultiTenant)
        {
            return GetZoneApiUrl();
        }

        return TenantHostResolver.Default.ResolveForCurrentUser().ApiBaseUrl;
    }

    public static string GetZoneApiUrl()
    {
        return GetZoneApiUrl(_meldaRixService);
    }

    internal static string GetZoneApiUrl(IMeldaRixAuthService meldaRixService)
    {
        return GetApiUrl(meldaRixService, null);
    }

    private static string GetApiUrl(string sfHost)
    {
        return GetApiUrl(_meldaRixService, sfHost);
    }

    /// <summary>
    /// GetZoneApiUrl passes null as sfHost. An ArgumentException from the lookup is logged and
    /// rethrown as an ODataException with status 500, so callers handle a single error type.
    /// </summary>
    private static string GetApiUrl(IMeldaRixAuthService meldaRixService, string sfHost)
    {
        try
        {
            return meldaRixService.GetMeldaRixV3ApiBaseUrl(sfHost);
        }
        catch (ArgumentException)
        {
            LogManager.WriteLog(LogLevel.ERROR, LogMessageType.API, "ConnectorUtils::GetSfApiUrl - authority resolution failed: invalid-or-unapproved-authority.");
            throw new ODataException(HttpStatusCode.InternalServerError, "Unable to determine MeldaRix URL.");
        }
    }

    public static ConnectorSession GetConnectorSession(string connectorSessionCookieValue, string encryptionKey)
    {
        // With no cookie value, a new session is made: a fresh GUID is encrypted, then decrypted
        // with DecryptExtended only to recover the IV and second byte array it reports. The GUID
        // text itself is discarded.
        if (string.IsNullOrWhiteSpace(connectorSessionCookieValue))
        {
            IEncryptionService encryptService = EncryptionService.Instance;
            string id = Guid.NewGuid().ToString();
            byte[] encryptedSessionId = encryptService.Encrypt(id, encryptionKey);
            (_, byte[] iv, byte[] s) = encryptService.DecryptExtended(encryptedSessionId, encryptionKey);
            return new ConnectorSession() { IV = iv, S = s };
        }

        return DeserializeSession(connectorSessionCookieValue, encryptionKey);
    }

    public static string SerializeSession(ConnectorSession session, string encryptionKey)
    {
        if (session == null)
        {
            return string.Empty;
        }

        // IV and S are Base64-encoded, joined as "iv|s", encrypted to Base64 and then made
        // URL-friendly; a null session gives an empty string.
        return EncodeId(ProtectSession($"{session.IV.ToBase64()}{ConnectorSessionSeparator}{session.S.ToBase64()}", encryptionKey));
    }

    public static string EncodeId(string base64)
    {
        if (string.IsNullOrEmpty(base64))
        {
            return string.Empty;
        }

        // Replaces '/', '+' and '=' with '!', '-' and '_', so "ab/c+d==" becomes "ab!c-d__", which
        // escaping then leaves unchanged.
        return Uri.EscapeUriString(base64.Replace('/', '!').Replace('+', '-').Replace('=', '_'));
    }

    public static string DecodeId(string encodedBase64)
    {
        if (string.IsNullOrEmpty(encodedBase64))
        {
            return string.Empty;
        }

        // Unescapes first and then maps the characters back, so DecodeId(EncodeId(x)) returns x
        // for Base64 input.
        encodedBase64 = Uri.UnescapeDataString(encodedBase64);
        return encodedBase64.Replace('!', '/').Replace('-', '+').Replace('_', '=');
    }

    private static ConnectorSession DeserializeSession(string value, string encryptionKey)
    {
        var decodedValue = DecodeId(value);
        string connectorSessionCookieRaw = EncryptionService.Instance.DecryptFromBase64(decodedValue, encryptionKey);
        // Expects the "iv|s" layout written by SerializeSession; since Base64 never contains '|',
        // the split yields exactly those two parts.
        var parts = connectorSessionCookieRaw.Split(ConnectorSessionSeparator);
        return new ConnectorSession() { IV = parts[0].FromBase64(), S = parts[1].FromBase64() };
    }

    private static string ProtectSession(string sessionId, string encryptionKey)
    {
        return EncryptionService.Instance.EncryptToBase64(sessionId, encryptionKey);
    }
}
