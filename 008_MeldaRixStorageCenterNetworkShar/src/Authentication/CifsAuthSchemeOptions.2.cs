/*
 * Holds the Scheme value that selects the cookie or zone-hash branch in CifsAuthHandler. Each
 * Configure method sets it and returns the same instance for chaining.
 */
using Microsoft.AspNetCore.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.Constants;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication;

public class CifsAuthSchemeOptions : AuthenticationSchemeOptions
{
    public string? Scheme { get; set; }

    public CifsAuthSchemeOptions ConfigureCookieAuth()
    {
        this.Scheme = AuthenticationTypes.Cookie;
        return this;
    }

    public CifsAuthSchemeOptions ConfigureZoneHash()
    {
        this.Scheme = AuthenticationTypes.ZoneHash;
        return this;
    }
}
