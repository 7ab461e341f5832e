/*
 * Lists the accepted schemes, joins them with commas into AuthenticationSchemes and keeps them as
 * a set. PerformZuidLookup tells the cookie flow whether to fetch a zone user id.
 */
using Microsoft.AspNetCore.Authorization;
using MeldaRix.StorageCenter.NetworkShareConnector.Constants;
using System.Collections.Immutable;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication;

public class CifsAuthorizeAttribute : AuthorizeAttribute
{
    public bool PerformZuidLookup { get; set; }

    public ImmutableHashSet<string> AllowedAuthTypes { get; }
    /// <summary>
    /// Accepts both the Cookie and ZoneHash schemes.
    /// </summary>
    public CifsAuthorizeAttribute(bool performZuidLookup) : this(AuthenticationTypes.Cookie, AuthenticationTypes.ZoneHash)
    {
        PerformZuidLookup = performZuidLookup;
    }

    public CifsAuthorizeAttribute(params string[] schemes)
    {
        AuthenticationSchemes = string.Join(",", schemes);
        AllowedAuthTypes = schemes.ToImmutableHashSet();
    }
}
