/*
 * Defines the two authentication scheme names and the connector's cookie, cache and request-item
 * keys. RequestExpiryTimeInSeconds bounds how old a zone-hash timestamp may be.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.Constants;

public static class AuthenticationTypes
{
    public const string Cookie = "Cookie";
    public const string ZoneHash = "ZoneHash";
}

public static class CifsConstants
{
    public const string AuthCookieName = "CIFSConnector_AuthId";
    public const string SessionCookieName = "CIFSConnector_SessionId";
    public const string SFClientCacheKey = "SFClient";
    public const int RequestExpiryTimeInSeconds = 120;
    public const string ZoneUserIdKey = "CIFSConnector_ZoneUserId";
}
