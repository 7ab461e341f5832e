/*
 * Creates and looks up favorites for connector folders on the remote MeldaRix service.
 * MarkItemAsFavorite creates a symbolic link to the connector item under a remote reference, marks
 * that link as the user's favorite, and drops the user's cached favorites dictionary.
 * GetFavoriteForItem maps a username to an email through Active Directory. GetFavoritesForUser
 * then builds or reuses a dictionary from link URI to favorite, using a client made by
 * GetMeldaRixClient. All caching goes through one shared in-memory cache, and once the external
 * address is found it is held in a static field.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.Libraries.StorageCenter.Connectors
{
    public static class FavoritesUtil
    {
        /// <summary>
        /// Cache key prefixes. Each is joined to an email address or a username, so the favorites
        /// dictionary, user, client and email entries sit side by side in one cache.
        /// </summary>
        private const string favoritesKey = "Favorite_";
        private const string userKey = "User_";
        private const string sfClientKey = "SFClient_";
        /// <summary>
        /// Filled by the first successful GetExternalAddress call and then returned for every
        /// connector type. MarkItemAsFavorite reads it directly when building the link.
        /// </summary>
        private static string externalAddress;

        /// <summary>
        /// Throws ODataException with BadRequest for an unsupported connector type. It throws
        /// InternalServerError when the external address is empty or when either remote create
        /// returns null. On success it returns a new Favorite carrying only url, Alias and Id.
        /// </summary>
        public static async Task<Favorite> MarkItemAsFavorite(IMeldaRixClient sfClient, string userId, Favorite itemToFavorite, MeldaRix.Api.Models.RemoteReference remoteReference, string connectorType)
        {
            if (string.IsNullOrEmpty(connectorType) || !ConnectorTypes.Contains(connectorType))
            {
                throw new ODataException(HttpStatusCode.BadRequest, $"The given connector type : {connectorType} is not supported for Favorite Folders");
            }
            // The user is cached under the bare userId for 60 minutes, a key separate from the
            // prefixed keys used elsewhere in this class.
            var sfUser = favoritesCache.Get<User>(userId);
            if (sfUser == null)
            {
                sfUser = await sfClient.Users.Get(userId).ExecuteAsync();
                favoritesCache.Set<User>(userId, sfUser, TimeSpan.FromMinutes(60));
            }
            var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            
            if (string.IsNullOrEmpty(GetExternalAddress(connectorType)))
            {
                throw new ODataException(HttpStatusCode.InternalServerError, $"External address cannot be determined for connector type : {connectorType}");
            }
            var symbolicLink = new SymbolicLink
            {
                Name = itemToFavorite.Item.FileName,
                Link = new Uri($"{externalAddress}/{connectorType.ToLower()}/v3/Items({itemToFavorite.Item.StreamID})"),
                Zone = new Zone { Id = zoneId }
            };

            var remoteReferenceUri = remoteReference.SymbolicLinkParent.GetLeftPart(UriPartial.Authority) + "/sf/v3/Items(" + remoteReference.SymbolicLinkId + ")";
            symbolicLink = await sfClient.Items.CreateSymbolicLink(new Uri(remoteReferenceUri), symbolicLink, false).ExecuteAsync();
            if (symbolicLink == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Unable to create a symbolic link for the connector folder.");
            }
            var favorite = new Favorite
            {
                Alias = symbolicLink.Name,
                Item = new Item
                {
                    StreamID = symbolicLink.StreamID,
                    Name = symbolicLink.Name,
                    url = symbolicLink.url
                }
            };

            var newFavorite = await sfClient.Favorites.CreateByUser(sfUser.url, favorite).ExecuteAsync();
            if (newFavorite == null)
            {
                throw new ODataException(HttpStatusCode.InternalServerError, "Unable to mark the connector folder as favorite.");
            }
            Favorite returnValue = new Favorite();
            returnValue.url = newFavorite.url;
            returnValue.Alias = newFavorite.Alias;
            returnValue.Id = newFavorite.Id;
            // Removing the cached dictionary makes the next GetFavoritesForUser call for this
            // email fetch the new favorite instead of serving the old entry until its 15-second
            // expiry.
            favoritesCache.Remove<Dictionary<string, Favorite>>(favoritesKey + sfUser.Email);
            return returnValue;
        }

       
        /// <summary>
        /// Fills the shared externalAddress lazily. An empty result is not treated as found, so the
        /// lookup repeats on the next call.
        /// </summary>
        private static string GetExternalAddress(string connectorType)
        {
            if (String.IsNullOrEmpty(externalAddress))
            {
                externalAddress = OnPremise.GetExternalAddress(connectorType);
            }
            return externalAddress;
        }

        /// <summary>
        /// Contains compares case-sensitively, so "CIFS" is rejected even though the link path
        /// lowercases the type.
        /// </summary>
        private static string[] ConnectorTypes = new string[] { "cifs", "sp" };
        private static readonly ICacheProvider favoritesCache = InMemoryCacheProvider.Instance;
        public static Dictionary<string, Favorite> GetFavoritesForUser(string apiUrl, string emailAddress)
        {
            // On a cache hit the cached dictionary instance itself is returned.
            Dictionary<string, Favorite> favoriteDict = favoritesCache.Get<Dictionary<string, Favorite>>(favoritesKey + emailAddress);
            if (favoriteDict != null)
            {
                return favoriteDict;
            }
            User sfUser = favoritesCache.Get<User>(userKey + emailAddress);
            IMeldaRixClient sfClient = favoritesCache.Get<IMeldaRixClient>(sfClientKey + emailAddress);
            // Client and user are refreshed together when either is missing, because the client's
            // authentication carries that user's id.
            if (sfUser == null || sfClient == null)
            {
                sfClient = GetMeldaRixClient(apiUrl , emailAddress, out sfUser);
                favoritesCache.Set<User>(userKey + emailAddress, sfUser, TimeSpan.FromMinutes(60));
                favoritesCache.Set<IMeldaRixClient>(sfClientKey + emailAddress, sfClient, TimeSpan.FromMinutes(60));
            }
            // Blocks on the async call. Expand("Item") loads each favorite's item so that its id,
            // type and Link can be checked below.
            var favoritesFeed = sfClient.Favorites.GetByUser(sfUser.url).Expand("Item").ExecuteAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            favoriteDict = new Dictionary<string, Favorite>();
            foreach (var sfFavorite in favoritesFeed.Feed)
            {
                // Only items whose id starts with "for" are taken as symbolic links. Items that are
                // not symbolic links are skipped, and a duplicate link URI keeps the last favorite.
                if (sfFavorite.Item.Id.StartsWith("for"))
                {
                    var symbolicLink = sfFavorite.Item as SymbolicLink;
                    if (symbolicLink != null)
                    {
                        favoriteDict[symbolicLink.Link.AbsoluteUri] = sfFavorite;
                    }
                }
            }
            // The 15-second lifetime is much shorter than the 60-minute user and client entries,
            // so favorites changed by other means show up soon.
            favoritesCache.Set<Dictionary<string, Favorite>>(favoritesKey + emailAddress, favoriteDict, TimeSpan.FromSeconds(15));
            return favoriteDict;
        }

        /// <summary>
        /// Builds a client authenticated with the zone id and zone secret, then looks up the user
        /// by email. It stores the user's id in the ZoneAuthentication so the client's later calls
        /// carry that id.
        /// </summary>
        internal static IMeldaRixClient GetMeldaRixClient(string apiUrl, string emailAddress, out User sfUser)
        {
            HmacSha256Provider hmacSha256Provider = new HmacSha256Provider();
            IMeldaRixClient sfClient;
            string zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            string sfSecret = OnPremise.GetZoneSecret();
            // Only configuration and client construction are inside the lock; the user lookup runs
            // outside it.
            lock (_lock)
            {
                var _config = MeldaRix.Api.Client.Configuration.Default();
                _config.ProxyConfiguration = OnPremise.GetProxyObject();
                var internalClient = new InternalMeldaRixClient(apiUrl, _config);
                internalClient.CustomAuthentication = new ZoneAuthentication(zoneId, sfSecret);
                sfClient = internalClient;
            }
            sfUser = sfClient.Users.Get(emailAddress: emailAddress).ExecuteAsync().ConfigureAwait(false).GetAwaiter().GetResult();
            ((sfClient.CustomAuthentication) as ZoneAuthentication).UserId = sfUser.Id;
            return sfClient;
        }

        public static Favorite GetFavoriteForItem(string apiUrl, string username, Item item)
        {
            // Without a control plane no favorites are looked up, and null is returned.
            if (!OnPremise.HasControlPlane())
            {
                return null;
            }
            try
            {
                // The username-to-email mapping is cached for one day to avoid repeating the
                // Active Directory query.
                var emailAddress = favoritesCache.Get<string>(userKey + username);
                if (string.IsNullOrEmpty(emailAddress))
                {
                    if (!OnPremise.GetEmailIdFromADContext(out emailAddress, username))
                    {
                        LogManager.WriteLog1 (LogLevel.Normal, LogMessageType.Information, "Failed to get email address from Active Directory (email required in order to determine Connector Favorites).");
                        return null;
                    }
                    favoritesCache.Set<string>(userKey + username, emailAddress, TimeSpan.FromDays(1));
                }
                Dictionary<string, Favorite> favoriteDict = GetFavoritesForUser(apiUrl, emailAddress);
                Favorite favorite = null;
                // The lookup key is item.url.AbsoluteUri, which has to equal a symbolic link's
                // Link URI as stored by GetFavoritesForUser.
                if (favoriteDict.TryGetValue(item.url.AbsoluteUri, out favorite))
                {
                    // A new object with only four fields is returned, so callers never hold the
                    // cached favorite itself.
                    return new Favorite
                    {
                        Id = favorite.Id,
                        Alias = favorite.Alias,
                        DisplayPosition = favorite.DisplayPosition,
                        url = favorite.url
                    };
                }
            }
            catch (Exception ex)
            {
                // Any failure is logged, including one from Active Directory, the remote calls or
                // a null item url, and the method returns null instead of propagating it.
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "Failed to get Favorite object for the given item. Exception : " + ex.Message);
            }
            return null;

        } 

        /// <summary>
        /// A single lock object that every caller shares, so client construction in
        /// GetMeldaRixClient runs one caller at a time.
        /// </summary>
        private static object _lock = new object();
    }
}
