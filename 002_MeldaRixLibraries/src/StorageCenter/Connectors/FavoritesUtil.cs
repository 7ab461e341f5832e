/*
 * Creates and looks up connector-folder favorites through the MeldaRix API on a user's behalf,
 * using zone-authenticated clients. MarkItemAsFavorite creates a symbolic link that points at a
 * connector item. It then marks that link as the user's favorite and drops the user's cached
 * favorites. GetFavoriteForItem resolves a username to an email address and calls
 * GetFavoritesForUser, which loads the user's folder favorites keyed by link target URI. It then
 * matches the item's URL against those keys. GetMeldaRixClient builds the client and records the
 * user id that MarkItemAsFavorite later checks. All of them share one in-memory cache with
 * prefixed keys and different lifetimes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Security;
using MeldaRix.Api.Client.Security.Cryptography;
using MeldaRix.Api.Client.Security.Cryptography.Keys;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Libraries.Common.Caching;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using User = MeldaRix.Api.Client.Models.User;
using RemoteReference = MeldaRix.Api.Models.RemoteReference;

namespace MeldaRix.Libraries.StorageCenter.Connectors
{
    //This utility is specific to create symbolic links for CIFS/SP connectors so that they appear in "Favorite Folders" in MeldaRix client.
    public static class FavoritesUtil
    {
        /// <summary>
        /// The check in MarkItemAsFavorite is an exact, case-sensitive match against these values,
        /// so "CIFS" or "SP" is rejected even though the link path is lower-cased later.
        /// </summary>
        private static string[] ConnectorTypes = new string[] { "cifs", "sp" };
        /// <summary>
        /// Key prefixes are joined with an email address or username. Favorites dictionaries live
        /// 15 seconds, users and clients 60 minutes, and username-to-email entries one day.
        /// </summary>
        private const string favoritesKey = "Favorite_";
        private const string userKey = "User_";
        private const string sfClientKey = "SFClient_";                
        /// <summary>
        /// Filled by GetExternalAddress and shared by every later call in the process.
        /// </summary>
        private static string externalAddress;
        /// <summary>
        /// One process-wide cache. MarkItemAsFavorite also stores User objects under the bare user
        /// id, with no prefix.
        /// </summary>
        private static readonly ICacheProvider favoritesCache = InMemoryCacheProvider.Instance;
        /// <summary>
        /// Guards only configuration and client construction in GetMeldaRixClient.
        /// </summary>
        private static object _lock = new object();

        /// <summary>
        /// Checks run in this order: connector type (400), caller identity (403), then external
        /// address (500), each failing with an ODataException. The client must carry a
        /// ZoneAuthentication whose UserId was set, as GetMeldaRixClient does; any other
        /// authentication leaves currentUserId null and gives 403. The caller's id is compared with
        /// userId ignoring case. The returned Favorite holds only url, Alias and Id.
        /// </summary>
        public static async Task<Favorite> MarkItemAsFavorite(IMeldaRixClient sfClient, 
            string userId, Favorite itemToFavorite, RemoteReference remoteReference, string connectorType)
        {
            //Validations
            if (string.IsNullOrEmpty(connectorType) || ConnectorTypes.Contains(connectorType) == false)
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, 
                    string.Format("The given connector type : {0} is not supported for Favorite Folders", connectorType));
            }
            // Only the user the zone authentication was set up for may create favorites;
            // GetMeldaRixClient sets that user id.
            string currentUserId = (sfClient.CustomAuthentication as ZoneAuthentication)?.UserId;
            if (string.IsNullOrEmpty(currentUserId) || !currentUserId.Equals(userId, StringComparison.OrdinalIgnoreCase))
            {
                throw new ODataException(System.Net.HttpStatusCode.Forbidden, "Favorites can only be created for the current user.");
            }

            // Keeps only the scheme, host and port of the client's base URI and drops any path, so
            // the API paths built below start at the server root.
            string apiUrl = sfClient.BaseUri.GetLeftPart(UriPartial.Authority);
            //Get user object for make api calls
            var sfUser = favoritesCache.Get<User>(userId);
            if(sfUser == null)
            {
                sfUser = await sfClient.Users.Get(userId).ExecuteAsync();
                favoritesCache.Set(userId, sfUser, TimeSpan.FromMinutes(60));
            }

            // Get Zone Id and External address to form symbolic link target URI
            var internalZoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            // This local shadows the static field of the same name; the helper fills and returns
            // the static one.
            string externalAddress = GetExternalAddress(connectorType);
            if (string.IsNullOrEmpty(externalAddress))
            {
                throw new ODataException(System.Net.HttpStatusCode.InternalServerError, 
                    string.Format("External address cannot be determined for connector type : {0}", connectorType));                
            }
            // Symbolic link target URI will be of the form [external-domain]/[connectortype]/v3/Items([StreamId])
            SymbolicLink symLink = new SymbolicLink() {
                        Name = itemToFavorite.Item.FileName, 
                        Link = new Uri(string.Format("{0}/{1}/v3/Items({2})", externalAddress, connectorType.ToLower(), itemToFavorite.Item.StreamID)), 
                        Zone = new Zone() { Id = internalZoneId } };
                        
            // The link is created under the item whose escaped id is
            // remoteReference.SymbolicLinkId, or under an empty id when that is null. Its target,
            // built above, is for example [external]/sp/v3/Items(S) for connector type "sp" and
            // stream id S.
            var linkUri = new Uri($"{apiUrl}/sf/v3/Items({Uri.EscapeDataString(remoteReference.SymbolicLinkId ?? string.Empty)})");
            // Create a symbolic link that points to the connector folder
            var item = await sfClient.Items.CreateSymbolicLink(linkUri, symLink).ExecuteAsync();
            // A null response is treated as failure because its Name, StreamID and url are needed
            // for the favorite.
            if (item == null)
            {
                throw new ODataException(System.Net.HttpStatusCode.InternalServerError, 
                    "Unable to create a symbolic link for the connector folder.");
            }
            // The favorite's alias and item are taken from the created link, so it points at the
            // link and not at the connector item itself.
            var newFavorite = new Favorite() { Alias = item.Name, Item = new Item() { StreamID = item.StreamID, Name = item.Name, url = item.url } };
            // The favorite is created against the user's resource URI, built from the escaped
            // userId.
            var favoriteUri = new Uri($"{apiUrl}/sf/v3/Users({Uri.EscapeDataString(userId)})");            
            //Mark connector folder as favorite
            var favouriteItem = await sfClient.Favorites.CreateByUser(favoriteUri, newFavorite).ExecuteAsync();
            if (favouriteItem == null)
            {
                throw new ODataException(System.Net.HttpStatusCode.InternalServerError, 
                    "Unable to mark the connector folder as favorite.");
            }
            //Construct favorite item only with non-null values as this object is to be serialized and returned to connector            
            var newFavoriteItem = new Favorite();
            newFavoriteItem.url = favouriteItem.url;
            newFavoriteItem.Alias = favouriteItem.Alias;
            newFavoriteItem.Id = favouriteItem.Id;
            //Remove the cache entry for favorites so that the new favorite content is evaluated next time ListFavorites is called
            favoritesCache.Remove<Dictionary<string, Favorite>>(favoritesKey + sfUser.Email);
            return newFavoriteItem;
        }

        /// <summary>
        /// Queries OnPremise only while the static field is null or empty, so an empty result is
        /// retried on the next call. Once an address is stored, it is returned for every later call
        /// whatever connectorType is passed.
        /// </summary>
        static string GetExternalAddress(string connectorType)
        {
            if (string.IsNullOrEmpty(externalAddress))
            {
                externalAddress = OnPremise.GetExternalAddress(connectorType);
            }
            return externalAddress;
        }

        /// <summary>
        /// Returns folder favorites keyed by the AbsoluteUri of each symbolic link's target. A
        /// cached dictionary is returned as is for up to 15 seconds. Otherwise the cached user and
        /// client are reused when both are present, or rebuilt together when either is missing, and
        /// the favorites are then fetched synchronously. Exceptions from the API calls reach the
        /// caller.
        /// </summary>
        public static Dictionary<string, Favorite> GetFavoritesForUser(string apiUrl, string emailAddress)
        {
            Dictionary<string, Favorite> favorites = favoritesCache.Get<Dictionary<string, Favorite>>(favoritesKey + emailAddress);
            if (favorites != null)
            {
                return favorites;
            }

            var cacheSfUser = favoritesCache.Get<User>(userKey + emailAddress);
            var cacheSfClient = favoritesCache.Get<IMeldaRixClient>(sfClientKey + emailAddress);
            // Both entries are replaced from a single GetMeldaRixClient call, so the cached client
            // and user come from the same lookup.
            if (cacheSfUser == null || cacheSfClient == null)
            {
                cacheSfClient = GetMeldaRixClient(apiUrl, emailAddress, out cacheSfUser);
                favoritesCache.Set(userKey + emailAddress, cacheSfUser, TimeSpan.FromMinutes(60));
                favoritesCache.Set(sfClientKey + emailAddress, cacheSfClient, TimeSpan.FromMinutes(60));
            }
            
            // Expanding Item puts each favorite's item in the feed; the loop below needs it for
            // the Id and for the symbolic link's target.
            var getFavorites = cacheSfClient.Favorites.GetByUser(cacheSfUser.url)                
                .Expand("Item");            
            // Blocks until the asynchronous call finishes. ConfigureAwait(false) keeps the
            // continuation off the caller's synchronization context.
            var favoritesResult = getFavorites
                .ExecuteAsync()
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();

            favorites = new Dictionary<string, Favorite>();
            foreach (Favorite f in favoritesResult.Feed)
            {
                if (f.Item.Id.StartsWith("for")) //Process only folders as meldarix client doesn't support mark files as favorite
                {
                    SymbolicLink symlink = f.Item as SymbolicLink;
                    // Items that are not symbolic links are skipped, and a duplicate link URI
                    // keeps the last favorite.
                    if (symlink != null)
                    {
                        favorites[symlink.Link.AbsoluteUri] = f;
                    }
                }
            }           
            // The short lifetime lets changes appear within about 15 seconds even when
            // MarkItemAsFavorite has not removed the entry.
            favoritesCache.Set(favoritesKey + emailAddress, favorites, TimeSpan.FromSeconds(15));
            return favorites;
        }

        /// <summary>
        /// Builds a zone-authenticated client for apiUrl, looks the user up by email outside the
        /// lock, and returns that user through sfUser. The user's Id is then stored on the client's
        /// ZoneAuthentication, which is what lets MarkItemAsFavorite accept requests for that user.
        /// If the lookup throws, no client is returned.
        /// </summary>
        internal static IMeldaRixClient GetMeldaRixClient(string apiUrl, string emailAddress, out User sfUser)
        {
            var hmacSha256Provider = new HmacSha256Provider();
            IMeldaRixClient sfClient;
            var zoneId = V6Config.Get<StorageCenterOptions>().ZoneId; 
            var secret = OnPremise.GetZoneSecret();            
            lock (_lock)
            {
                var odataConfig = MeldaRix.Api.Client.Configuration.Default();
                odataConfig.ProxyConfiguration = OnPremise.GetProxyObject();
                sfClient = new InternalMeldaRixClient(apiUrl, odataConfig)
                {
                    CustomAuthentication = new ZoneAuthentication(zoneId, secret)
                };
            }            
            //Get user
            sfUser = sfClient.Users.Get(null, emailAddress)
                .ExecuteAsync()
                .ConfigureAwait(false)
                .GetAwaiter()
                .GetResult();
            
            //Set current user's userId for symlink creation validation
            ((sfClient.CustomAuthentication as ZoneAuthentication)).UserId = sfUser.Id;
            return sfClient;
        }

        /// <summary>
        /// Returns a trimmed copy of the favorite whose link target equals item.url. It returns
        /// null when there is no control plane, no email address is found, nothing matches, or any
        /// step throws; a thrown exception is only logged.
        /// </summary>
        public static Favorite GetFavoriteForItem(string apiUrl, string username, Item item)
        {
            if (OnPremise.HasControlPlane() == false)
            {
                //Cloud scenario
                return null;
            }
            try
            {
                // The username-to-email mapping is cached for a day, so Active Directory is asked
                // at most once per username while the entry lives.
                string emailAddress = favoritesCache.Get<String>(userKey + username);
                if (string.IsNullOrEmpty(emailAddress))
                {
                    if (!OnPremise.GetEmailIdFromADContext(out emailAddress, username))
                    {
                        LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "Failed to get email address from Active Directory (email required in order to determine Connector Favorites).");
                        return null;
                    }
                    //Cache this against username which will be refreshed every day
                    favoritesCache.Set(userKey + username, emailAddress, TimeSpan.FromDays(1));
                }

                //Now fetch favortites for the given user
                var favList = GetFavoritesForUser(apiUrl, emailAddress);

                Favorite fav = null;
                // Matches on AbsoluteUri, the same form GetFavoritesForUser uses for its keys. A
                // null item.url throws, and the catch below turns that into a null result.
                if (favList.TryGetValue(item.url.AbsoluteUri, out fav))
                {
                    //Construct return value only from non-null values as this value is to be serialized and sent to connector            
                    var favoriteItem = new Favorite();
                    favoriteItem.url = fav.url;
                    favoriteItem.Alias = fav.Alias;
                    favoriteItem.Id = fav.Id;
                    // Unlike the copy MarkItemAsFavorite returns, this one also carries
                    // DisplayPosition.
                    favoriteItem.DisplayPosition = fav.DisplayPosition;
                    return favoriteItem;
                }
            }
            catch (Exception ex)
            {
                LogManager.WriteLog1(LogLevel.Normal, LogMessageType.Information, "Failed to get Favorite object for the given item. Exception : " + ex.Message);
            }
            return null;
        }
       
    }
}
