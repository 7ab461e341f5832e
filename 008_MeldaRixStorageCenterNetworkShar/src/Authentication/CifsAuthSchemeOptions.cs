/*
 * Carries the scheme name CifsAuthHandler switches on. ConfigureCookieAuth and ConfigureZoneHash
 * set that name and return the same instance for chaining during registration.
 */
using Microsoft.AspNetCore.Authentication;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication
{
    public class CifsAuthSchemeOptions  : AuthenticationSchemeOptions
    {
        public string Scheme { get; set; }

        public CifsAuthSchemeOptions ConfigureCookieAuth()
        {
            Scheme = MeldaRix.StorageCenter.NetworkShareConnector.Constants.AuthenticationTypes.Cookie;
            return this;
        }

        public CifsAuthSchemeOptions ConfigureZoneHash()
        {
            Scheme = Constants.AuthenticationTypes.ZoneHash;
            return this;
        }
    }
}
