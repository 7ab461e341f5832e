using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.SharePoint.Client;
using MeldaRix.Api.Client;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter.Connectors;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.Mappers;
using SharePointConnector.Util;
using System.Collections.Generic;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using ConnectorUtils = MeldaRix.StorageCenter.Connector.Web.Shared.ConnectorUtils;
using File = Microsoft.SharePoint.Client.File;
using Folder = Microsoft.SharePoint.Client.Folder;
using MeldaRixClientModels = MeldaRix.Api.Client.Models;
using MeldaRixModels = MeldaRix.Api.Models;

namespace SharePointConnector.Controllers
{
    /// <summary>
    /// Backward compatibility implementation for add favorite folder endpoint v1/Favorites((folderid))/AddByUser.
    /// A remote reference is taken from the known roots for the given parent folder.
    /// Note that the user's zone info is calculated based on their session cookie. This is why there is a `SetSessionCookie` attribute.
    /// </summary>
    [CustomAuthorize]
    [SetSessionCookie(/*includeOperator:*/ true)]
    public class FavoritesController : ApiController
    {
        private readonly ILogger<FavoritesController> _logger = new SzcLogger<FavoritesController>();

        /// <summary>
        /// This adds a favorite folder
        /// </summary>
        /// <param name="parentid">id of the folder to add as a favorite</param>
        /// <param name="itemToMarkFavorite">information about the folder being added as a favorite</param>
        /// <returns>Favorite object if the folder was favorited successfully
        ///          and throws exception otherwise.</returns>
        [System.Web.Http.AcceptVerbs("POST")]
        [WriteEnabled]
        public async Task<MeldaRixModels.Favorite> CreateByUser(string parentid, MeldaRixModels.Favorite itemToMarkFavorite)
        {
            // parentid is later used to look up known roots and to pick the client, so it must be
            // present.
            if (string.IsNullOrEmpty(parentid))
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Empty parent id");
            }

            if (itemToMarkFavorite == null || itemToMarkFavorite.Item == null || itemToMarkFavorite.Item.StreamID == null)
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Empty arguments for Favorite");
            }

            string serverUrl = string.Empty, sitePath = string.Empty, path = string.Empty;
            // StreamID is an encrypted id. It decodes into the server URL, site path and item
            // path.
            SharePointUtility.GetDecryptedPathById(itemToMarkFavorite.Item.StreamID, out serverUrl, out sitePath, out path);

            ClientObject obj = SharePointUtility.Get(serverUrl, sitePath, path);
            if (obj == null)
            {
                throw new ODataException(System.Net.HttpStatusCode.NotFound, "The item that you requested could not be found in the system.");
            }
            // Only folders and sites (Web) can be favorites. The name and path shown in the cloud
            // service are taken from the SharePoint object, not from the request body.
            if (obj is Folder folder)
            {
                itemToMarkFavorite.Item.FileName = folder.Name;
                itemToMarkFavorite.Item.Path = folder.ServerRelativeUrl;
            }
            else if (obj is Web web)
            {
                itemToMarkFavorite.Item.FileName = web.Title;
                itemToMarkFavorite.Item.Path = web.ServerRelativeUrl;
            }
            else
            {
                throw new ODataException(System.Net.HttpStatusCode.BadRequest, "Only folders can be marked as favorite");
            }
            // Returns the known roots for the parent, keyed by encrypted stream id. It also sets
            // the cookies that the v1 call relies on.
            KnownRootsContainer itemStreamIdToRemoteReference = SharePointUtility.SetCookiesForV1Call(parentid, obj, Request);
            RemoteReference remoteReference = null;
            // Only a root whose site is the folder's own site, or a site above it, can be its parent.
            string folderUrl = serverUrl.TrimEnd('/') + "/";
            foreach (KeyValuePair<string, RemoteReference> pair in itemStreamIdToRemoteReference)
            {
                string streamId = pair.Key;
                SharePointUtility.GetDecryptedPathById(streamId, out serverUrl, out sitePath, out path);
                string spUrl = serverUrl + (string.IsNullOrEmpty(sitePath) ? "" : "/" + sitePath);
                _logger.LogDebug("Key : " + streamId + ", URL : " + spUrl);
                // Encryption runs only on a non-empty URL.
                if (!string.IsNullOrEmpty(spUrl) && folderUrl.StartsWith(spUrl.TrimEnd('/') + "/", System.StringComparison.OrdinalIgnoreCase))
                {
                    // Encrypt the URL, using the encryption key
                    string encryptionKey = SPOnPremise.GetEncryptionKey();
                    // The id must be encrypted and encoded the same way as the keys in the
                    // container, or the lookup below never matches.
                    string encryptedIdBase64 = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64(spUrl, encryptionKey));

                    if (!string.IsNullOrEmpty(encryptedIdBase64) && itemStreamIdToRemoteReference.ContainsKey(encryptedIdBase64))
                    {
                        remoteReference = itemStreamIdToRemoteReference[encryptedIdBase64];
                        break;
                    }
                }
            }
            // No key resolved to a site-level root that is present in the container.
            if (remoteReference == null)
            {
                throw new ODataException(System.Net.HttpStatusCode.NotFound, "Unable to find parent for the given folder.");
            }
            // false means the user's default zone is not used; the zone comes from the session
            // cookie set by SetSessionCookie.
            IInternalMeldaRixClient sfClient = await ShareUtility.GetMeldaRixClientAsync(false/*Without user's default zone*/, parentid);
            IMapper _mapper = SFClientModelMapper.GetMapper();
            // "sp" is passed to FavoritesUtil as a fixed string. The request is mapped to the
            // client model for the call, and the result is mapped back for the response.
            MeldaRixClientModels.Favorite updated = await FavoritesUtil.MarkItemAsFavorite(sfClient, parentid, _mapper.Map<MeldaRixClientModels.Favorite>(itemToMarkFavorite), remoteReference, "sp");
            return _mapper.Map<MeldaRixModels.Favorite>(updated);
        }
    }
}
