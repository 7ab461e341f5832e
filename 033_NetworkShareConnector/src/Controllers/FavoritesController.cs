/*
 * Marks a share folder as a favorite for a user. The item's StreamID is decrypted into a folder
 * path and checked to be a folder. That path is matched to the known root that contains it, and
 * the item is sent with that root's RemoteReference to FavoritesUtil.MarkItemAsFavorite. Known
 * roots come from the request's properties, keyed by encrypted ids, and both lookup helpers
 * decrypt each key to a path and encrypt it again to find the entry. AutoMapper converts the
 * Favorite between the API and client models in both directions.
 */
using AutoMapper;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using System;
using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using SFClientModels = MeldaRix.Api.Client.Models;

namespace NetworkShareConnector.Controllers
{
    [CustomAuthorize]
    [SetSessionCookie(true)]
    public class FavoritesController : ApiController
    {
        private readonly IFileUtility _fileUtility;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IMapper _mapper;

        public FavoritesController()
        {
            _fileUtility = new FileUtilityWrapper();
            _meldaRixClientFactory = new MeldaRixClientFactory();
            _mapper = SFClientModelMapper.GetMapper();
        }

        /// <summary>
        /// Any argument left null falls back to the same concrete default the parameterless
        /// constructor uses, so a test can replace either dependency on its own.
        /// </summary>
        public FavoritesController(IFileUtility fileUtility = null, IMeldaRixClientFactory meldaRixClientFactory = null)
        {
            _fileUtility = fileUtility ?? new FileUtilityWrapper();
            _meldaRixClientFactory = meldaRixClientFactory ?? new MeldaRixClientFactory();
            _mapper = SFClientModelMapper.GetMapper();
        }

        [AcceptVerbs("POST")]
        [WriteEnabled]
        public async Task<Favorite> CreateByUser(string parentid, Favorite itemToMarkFavorite)
        {
            // Both checks run before any decryption, so a blank parent id, or a favorite lacking
            // an item or StreamID, fails with 400 without touching the file system.
            if (String.IsNullOrEmpty(parentid))
            {
                throw new ODataException(HttpStatusCode.BadRequest,
                    "Empty parent id or user id");
            }

            if ((itemToMarkFavorite == null) || (itemToMarkFavorite.Item == null) || String.IsNullOrEmpty(itemToMarkFavorite.Item.StreamID))
            {
                throw new ODataException(HttpStatusCode.BadRequest,
                    "Null value for the item to favorite or the item's StreamID is null");
            }

            //favorite works only on folders
            string path = _fileUtility.GetDecryptedFolderPathById(itemToMarkFavorite.Item.StreamID);
            if (!_fileUtility.IsFolder(path))
            {
                throw new ODataException(HttpStatusCode.BadRequest,
                    "Only folders can be marked as favorite for connectors.");
            }
            // Path and FileName are set on the incoming item itself, so the mapped client model
            // sent below carries the resolved path and the folder's own name.
            itemToMarkFavorite.Item.Path = path;
            var fileInfo = _fileUtility.Get(path);

            itemToMarkFavorite.Item.FileName = fileInfo.Name;

            // The request must hold a knownRoots entry of exactly this type; a missing key or
            // another type throws instead of yielding null.
            Dictionary<string, RemoteReference> knownRoots = (Dictionary<string, RemoteReference>)Request.Properties["knownRoots"];
            RemoteReference remoteReference = GetRemoteReferenceForPath(knownRoots, path);
            // Either no root contains the folder or the containing root does not resolve back to a
            // key, so the favorite has no parent and the call ends with 404.
            if (remoteReference == null)
            {
                throw new ODataException(HttpStatusCode.NotFound,
                    "Unable to find parent for the given folder.");
            }
            var sfClient = await _meldaRixClientFactory.GetMeldaRixClientAsync(false, parentid);
            var result = await MeldaRix.Libraries.StorageCenter.Connectors.FavoritesUtil.MarkItemAsFavorite(
                sfClient,
                parentid,
                _mapper.Map<SFClientModels.Favorite>(itemToMarkFavorite),
                remoteReference,
                "cifs");

            return _mapper.Map<Favorite>(result);
        }

        /// <summary>
        /// Returns the entry for the first key, in enumeration order, that decrypts to a non-empty
        /// path whose re-encrypted id is also a key. Unlike GetRemoteReferenceForPath it checks no
        /// folder, and it returns null when no key qualifies or the dictionary is empty.
        /// </summary>
        public RemoteReference GetRemoteReference(Dictionary<string, RemoteReference> knownRoots)
        {
            RemoteReference remoteReference = null;

            //find the id of matching remote reference
            foreach (KeyValuePair<string, RemoteReference> remoteReferenceKvp in knownRoots)
            {
                string parentId = remoteReferenceKvp.Key;

                string parentPath = _fileUtility.GetDecryptedFolderPathById(parentId);
                if (string.IsNullOrEmpty(parentPath))
                {
                    continue;
                }
                string remoteReferenceId = FileUtility.GetEncryptedPath(parentPath).Id;

                if (!String.IsNullOrEmpty(remoteReferenceId) && knownRoots.ContainsKey(remoteReferenceId))
                {
                    remoteReference = knownRoots[remoteReferenceId];
                    break;
                }
            }

            return remoteReference;
        }

        /// <summary>
        /// Same lookup as GetRemoteReference, but only roots whose decrypted path contains the
        /// given folder path are considered.
        /// </summary>
        private RemoteReference GetRemoteReferenceForPath(Dictionary<string, RemoteReference> knownRoots, string path)
        {
            // Trailing separators are trimmed on both sides, so D:\data\docs\ and a root D:\data\
            // compare as D:\data\docs and D:\data.
            string folderPath = path.TrimEnd('\\', '/');
            foreach (KeyValuePair<string, RemoteReference> remoteReferenceKvp in knownRoots)
            {
                string parentPath = _fileUtility.GetDecryptedFolderPathById(remoteReferenceKvp.Key);
                if (string.IsNullOrEmpty(parentPath))
                {
                    continue;
                }
                string rootPath = parentPath.TrimEnd('\\', '/');
                // A folder is under a root when it equals the root or starts with the root plus a
                // separator, ignoring case. The added separator stops root D:\data from matching
                // D:\database, while D:\Data\docs passes the backslash test.
                bool isUnderRoot = string.Equals(folderPath, rootPath, StringComparison.OrdinalIgnoreCase)
                    || folderPath.StartsWith(rootPath + "\\", StringComparison.OrdinalIgnoreCase)
                    || folderPath.StartsWith(rootPath + "/", StringComparison.OrdinalIgnoreCase);
                if (!isUnderRoot)
                {
                    continue;
                }
                // The re-encrypted id of the matching root, not the key just enumerated, selects
                // the entry returned; the first root that both contains the folder and resolves
                // this way wins.
                string remoteReferenceId = FileUtility.GetEncryptedPath(parentPath).Id;
                if (!String.IsNullOrEmpty(remoteReferenceId) && knownRoots.ContainsKey(remoteReferenceId))
                {
                    return knownRoots[remoteReferenceId];
                }
            }

            return null;
        }
    }
}
