using System;
using System.Net.Http;
using System.Threading.Tasks;

using AutoMapper;
using AutoMapper.Internal;

using Microsoft.AspNetCore.Mvc;

using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.StorageCenter.Connectors;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Attributes;
using MeldaRix.StorageCenter.NetworkShareConnector.Authentication;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Mappers;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Controllers
{
    [ApiController]
    public class FavoritesController : ControllerBase
    {
        private readonly IFileUtility _fileUtility;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IMapper _mapper;

        public FavoritesController(IFileUtility fileUtility, IMeldaRixClientFactory meldaRixClientFactory)
        {
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _mapper = CifsModelMapper.GetMapper();
        }

        /// <summary>
        /// Route binding matches parentId to parentid without regard to case, so both spellings
        /// refer to the same value.
        /// </summary>
        [CifsAuthorize(new[] { "Cookie" }, PerformZuidLookup = true)]
        [FeatureFilter(writeFile: false, readFile: true)]
        [Route("~/v3/Users({parentId})/Favorites")]
        [HttpPost]
        public async Task<Api.Models.Favorite> CreateByUser(string parentid, [FromBody] Api.Models.Favorite itemToMarkFavorite)
        {
            // The parent id is the user the favorite is created for and the id used to build the
            // client, so it is checked before any storage access.
            if (string.IsNullOrEmpty(parentid))
            {
                throw new Api.Models.ODataException(System.Net.HttpStatusCode.BadRequest, "Empty parent id or user id");
            }

            // the item should not be null and the streamID of the item should not be null
            if (itemToMarkFavorite?.Item == null || string.IsNullOrEmpty(itemToMarkFavorite.Item.StreamID))
            {
                throw new Api.Models.ODataException(System.Net.HttpStatusCode.BadRequest, "Null value for the item to favorite or the item's StreamID is null");
            }

            // get the path for the item and check if it is a folder
            var folderPath = _fileUtility.GetDecryptedFolderPathById(itemToMarkFavorite.Item.StreamID);
            // Only folders can become favorites. The check runs on the decoded path before the
            // item is changed or any remote call is made.
            if (_fileUtility.IsFolder(folderPath) == false)
            {
                throw new Api.Models.ODataException(System.Net.HttpStatusCode.BadRequest, "Only folders can be marked as favorite for connectors.");
            }

            // Path and FileName are filled from the share here, so the values the caller sent are
            // overwritten before mapping.
            itemToMarkFavorite.Item.Path = folderPath;
            var folder = _fileUtility.Get(folderPath);
            itemToMarkFavorite.Item.FileName = folder.Name;

            // get the root of the item from knownroots dictionary
            var knownRoots = HttpContext.Items["knownRoots"] as KnownRootsContainer;
            // Favorites need a remote reference to a known root. The request fails with NotFound
            // rather than creating a favorite without one.
            Api.Models.RemoteReference remoteReference = GetRemoteReference(knownRoots, folderPath);

            if (remoteReference == null)
            {
                throw new Api.Models.ODataException(System.Net.HttpStatusCode.NotFound, "Unable to find parent for the given folder.");
            }

            // mark the folder as favorite
            var client = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, parentid);
            // The request model is mapped to the client model on the way out and the result is
            // mapped back, so callers only ever see the API model shape.
            MeldaRix.Api.Client.Models.Favorite createdFavoriteResult =
                await FavoritesUtil.MarkItemAsFavorite(client, parentid, _mapper.Map<MeldaRix.Api.Client.Models.Favorite>(itemToMarkFavorite), remoteReference, "cifs");
            return _mapper.Map<Api.Models.Favorite>(createdFavoriteResult);
        }
        
        /// <summary>
        /// Returns the first known root that the item's folder lies under (or is) and whose id,
        /// decoded to a folder path and encoded again, gives an id that is also a key in the
        /// container. Returns null when none matches. Roots whose
        /// id decodes to an empty path or encodes to an empty id are skipped. A null container
        /// throws on enumeration.
        /// </summary>
        private Api.Models.RemoteReference GetRemoteReference(KnownRootsContainer knownRoots, string itemPath)
        {
            Api.Models.RemoteReference remoteReference = null;

            foreach (var item in knownRoots)
            {
                var knownRootId = item.Key;
                var folderPath = _fileUtility.GetDecryptedFolderPathById(knownRootId);
                if (string.IsNullOrEmpty(folderPath))
                {
                    continue;
                }
                var rootPath = folderPath.TrimEnd('\\', '/');
                var itemFolder = itemPath.TrimEnd('\\', '/');
                if (!string.Equals(itemFolder, rootPath, StringComparison.OrdinalIgnoreCase)
                    && !itemFolder.StartsWith(rootPath + "\\", StringComparison.OrdinalIgnoreCase)
                    && !itemFolder.StartsWith(rootPath + "/", StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                var itemEncryptedPath = _fileUtility.GetEncryptedPath(folderPath);

                if (string.IsNullOrEmpty(itemEncryptedPath.Id))
                {
                    continue;
                }
                if (knownRoots.ContainsKey(itemEncryptedPath.Id))
                {
                    remoteReference = knownRoots[itemEncryptedPath.Id];
                    break;
                }
            }

            return remoteReference;
        }
    }
}
