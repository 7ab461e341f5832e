/*
 * These are the scheme names CifsAuthHandler switches on to choose cookie or zone-hash
 * authentication.
 */
namespace MeldaRix.StorageCenter.NetworkShareConnector.Constants
{
    public static class AuthenticationTypes
    {
        public const string Cookie = "Cookie";
        public const string ZoneHash = "ZoneHash";
    }
}
