using System.Collections.Immutable;
using Microsoft.AspNetCore.Authorization;
using Newtonsoft.Json;
using MeldaRix.StorageCenter.NetworkShareConnector.Constants;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Authentication
{
    /// <summary>
    /// AuthenticationSchemes is comma-joined so ASP.NET runs each listed scheme. AllowedAuthTypes
    /// keeps the same names as a set.
    /// </summary>
    public class CifsAuthorizeAttribute : AuthorizeAttribute
    {
        /// <summary>
        /// Performs a ZUID lookup on authentication if true.
        /// </summary>
        /// <remarks>Defaults off for obsolete LoginTypeEnum.ApiKey path</remarks>
        public bool PerformZuidLookup { get; set; }

        /// <summary>
        /// Gets a collection of all the authorization schemes supported by the attribute.
        /// </summary>
        public ImmutableHashSet<string> AllowedAuthTypes { get; }

        /// <summary>
        /// The bool form allows both Cookie and ZoneHash.
        /// </summary>
        public CifsAuthorizeAttribute(bool performZuidLookup) : this(new[] { AuthenticationTypes.Cookie, AuthenticationTypes.ZoneHash })
        {
            PerformZuidLookup = performZuidLookup;
        }

        /// <summary>
        /// Duplicate scheme names collapse in the set but stay repeated in the joined string.
        /// </summary>
        public CifsAuthorizeAttribute(params string[] schemes)
        {
            AuthenticationSchemes = string.Join(",", schemes);
            AllowedAuthTypes = schemes.ToImmutableHashSet();
        }
    }
}
