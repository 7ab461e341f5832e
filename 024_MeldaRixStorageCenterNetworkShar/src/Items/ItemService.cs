/*
 * Serves the item endpoints of a network-share connector by mapping each request onto the file
 * system and back into OData items. Most public methods turn an encoded id into a real path with
 * `_fileUtility.GetDecryptedFolderPathById`, then load the `FileSystemInfo` and refresh the
 * caller's known roots through `SetCookiesForV1Call`. They then hand the result to `_ns` for
 * conversion. Direct file-system work runs inside `_authService.RunImpersonated`. Rename, move and
 * delete also handle file locks through `_cicoService`: they release locks before touching disk
 * and take them back afterwards. They then publish a connector event, and a failed publish is only
 * logged so the finished file operation still returns normally.
 */
using AutoMapper;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Security.Authentication.OAuth2;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.Filters;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Connector.Web.Shared.EventAnalytics;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Exceptions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using System.Net;
using System.Security.Claims;
using File = System.IO.File;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items
{
    public class ItemService : IItemService
    {
        /// <summary>
        /// Built directly here rather than injected, so it is not replaceable by the caller; it is
        /// used only for debug, warning and error messages in Update, Delete, Copy and the lock
        /// helpers.
        /// </summary>
        private readonly ILogger<ItemService> _logger = new SzcLogger<ItemService>();
        private readonly IConnectorEventHandler _eventHandler;
        /// <summary>
        /// Converts file-system objects to OData items, feeds and breadcrumbs; every public read
        /// method ends in a call on this field.
        /// </summary>
        private readonly INetworkShareSerializer _ns;
        private readonly ICicoService _cicoService;
        private readonly ICicoUtility _cicoUtility;
        private readonly IFileUtility _fileUtility;
        private readonly IFileLockEnumeration _fileLockEnumeration;
        private readonly IAuthService _authService;
        private readonly INSOnPremise _onPremise;
        private readonly IMeldaRixClientFactory _meldaRixClientFactory;
        private readonly IUserUtil _userUtil;
        private readonly IMapper _mapper;
        private readonly IInputParameterValidator _inputParameterValidator;

        /// <summary>
        /// Every dependency except the mapper is required and throws ArgumentNullException when
        /// missing; the mapper is taken from `SFClientModelMapper.GetMapper()` and is used only to
        /// turn response items into client models for published events.
        /// </summary>
        public ItemService(IConnectorEventHandler eventHandler,
            INetworkShareSerializer ns,
            ICicoService cicoService,
            ICicoUtility cicoUtility,
            IFileUtility fileUtility,
            IFileLockEnumeration fileLockEnumeration,
            IAuthService authService,
            INSOnPremise onPremise,
            IMeldaRixClientFactory meldaRixClientFactory,
            IUserUtil userUtil,
            IInputParameterValidator inputParameterValidator)
        {
            _eventHandler = eventHandler ?? throw new ArgumentNullException(nameof(eventHandler));
            _ns = ns ?? throw new ArgumentNullException(nameof(ns));
            _cicoService = cicoService ?? throw new ArgumentNullException(nameof(cicoService));
            _cicoUtility = cicoUtility ?? throw new ArgumentNullException(nameof(cicoUtility));
            _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));
            _fileLockEnumeration = fileLockEnumeration ?? throw new ArgumentNullException(nameof(fileLockEnumeration));
            _authService = authService ?? throw new ArgumentNullException(nameof(authService));
            _onPremise = onPremise ?? throw new ArgumentNullException(nameof(onPremise));
            _meldaRixClientFactory = meldaRixClientFactory ?? throw new ArgumentNullException(nameof(meldaRixClientFactory));
            _userUtil = userUtil ?? throw new ArgumentNullException(nameof(userUtil));
            _mapper = SFClientModelMapper.GetMapper();
            _inputParameterValidator = inputParameterValidator ?? throw new ArgumentNullException(nameof(inputParameterValidator));
        }

        /// <summary>
        /// Retrieves the item with the specified identifier asynchronously.
        /// </summary>
        /// <param name="id">The base64 encoded path to the file.</param>
        /// <param name="requestUri">URI of the API request.</param>
        /// <param name="knownRoots">Container holding roots accessible by the user for the current connector instance.</param>
        /// <returns>Item object of the file.</returns>
        public Item Get(string id, Uri requestUri, KnownRootsContainer knownRoots)
        {
            // Same pattern as the other id-based methods: decode the id to a path, load it, then
            // refresh the known roots for this id before conversion so the response is built
            // against the updated container.
            string fsPath = _fileUtility.GetDecryptedFolderPathById(id);
            FileSystemInfo fsItem = _fileUtility.Get(fsPath);
            KnownRootsContainer updatedKnownRoots = _fileUtility.SetCookiesForV1Call(id, fsItem, knownRoots);
            Item itemResponse = _ns.ToOData(fsItem, requestUri, updatedKnownRoots, requestedId: id);
            // Lock details are added to the converted item, and the call blocks until that
            // finishes because this method is synchronous.
            _fileLockEnumeration.FillFileLockInfoForItem(itemResponse).ExecuteSync();
            return itemResponse;
        }

        /// <summary>
        /// Unlike the overload below, this takes an absolute path directly; there is no parent id,
        /// no known-roots container and no allowed-path check.
        /// </summary>
        public Item GetByPath(string path, Uri requestUri)
        {
            FileSystemInfo fsInfo = null;

            // A variable path is returned as a folder built only from the request context, without
            // checking the file system.
            if (_fileUtility.IsVariablePath(path))
            {
                ODataContext oDataContext = _ns.Navigate(null, null, requestUri);
                return _ns.CreateFolder(path, oDataContext);
            }
            _authService.RunImpersonated(() =>
            {
                // File.GetAttributes throws when the path does not exist, so a missing path fails
                // here inside the impersonated call instead of producing an empty item.
                if ((File.GetAttributes(path) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    fsInfo = new DirectoryInfo(path);
                }

                else
                {
                    fsInfo = new FileInfo(path);
                }
            });

            return _ns.ToOData(fsInfo, requestUri);
        }


        /// <summary>
        /// Retrieves the item with the specified Path asynchronously.
        /// </summary>
        /// <param name="parentId">The base64 encoded path to the file.</param>
        /// <param name="path">The path of the item to retrieve.</param>
        /// <param name="requestUri">URI of the API request.</param>
        /// <param name="knownRoots">Container holding roots accessible by the user for the current connector instance.</param>
        /// <returns>Item object of the file.</returns>
        public Item GetByPath(string parentId, string path, Uri requestUri, KnownRootsContainer knownRoots)
        {
            // Normalises to forward slashes and drops one leading slash, so "\docs\a.txt" becomes
            // "docs/a.txt"; a rooted second argument would make Path.Combine below ignore the
            // parent path.
            if (path != null)
            {
                path = path.Replace('\\', '/');
                if (path.StartsWith("/"))
                {
                    path = path.Substring(1, path.Length - 1);
                }
            }

            // The allowed-path rule is applied to the relative path before any decoding or disk
            // access.
            if (!FileUtility.CheckIfPathAllowed(path))
            {
                throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
            }

            if (_fileUtility.IsVariablePath(path))
            {
                // For a variable path the id is built by AES-encrypting the path with the
                // on-premise key and then encoding it; the returned Folder is never resolved
                // against the disk.
                string key = _onPremise.GetEncryptionKey();
                string id = ConnectorUtils.EncodeId(_onPremise.EncryptKeyAES(path, key));
                ODataContext oDataContext = _ns.Navigate(null, null, requestUri);
                return new Folder(id, oDataContext);
            }


            FileSystemInfo fsInfo = null;

            _authService.RunImpersonated(() =>
            {
                var fsPath = _fileUtility.GetDecryptedFolderPathById(parentId);
                // An empty or null path resolves to the parent folder itself; otherwise slashes go
                // back to backslashes before combining.
                string folderPath = (!string.IsNullOrEmpty(path)) ? Path.Combine(fsPath, path.Replace('/', '\\')) : fsPath;

                // Guards against a relative path that escapes the parent, such as "..\other",
                // which only shows up after the combined path is resolved in IsPathWithinFolder.
                if (!IsPathWithinFolder(fsPath, folderPath))
                {
                    throw new ODataException(HttpStatusCode.Forbidden, "Path not allowed.");
                }

                if ((File.GetAttributes(folderPath) & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    fsInfo = new DirectoryInfo(folderPath);
                }
                else
                {
                    fsInfo = new FileInfo(folderPath);
                }
            });
            // This call goes through the static FileUtility method, while the other methods use
            // the injected `_fileUtility` instance.
            var updatedKnownRoots = FileUtility.SetCookiesForV1Call(parentId, fsInfo, knownRoots);
            // converting to odata
            return _ns.ToOData(fsInfo, requestUri, updatedKnownRoots);
        }

        /// <summary>
        /// Creates a folder of the specified parent.
        /// </summary>
        /// <param name="parentId">The base64 encoded path to the parent folder to create the folder in.</param>
        /// <param name="item">The folder item containing the Name and optional Description of the folder to create.</param>
        /// <param name="overwrite">Specifies whether existing folders should be overwritten or throw a conflict error.</param>
        /// <param name="requestUri">URI of the API request.</param>/
        /// <param name="knownRoots">Container holding roots accessible by the user for the current connector instance.</param>
        /// <returns>The newly created folder item.</returns>
        public Item CreateFolder(string parentId, Item item, bool overwrite, Uri requestUri, KnownRootsContainer knownRoots)
        {
            // The parent id is decoded and loaded first, so a bad parent fails before the new name
            // is checked.
            string parentPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            FileSystemInfo fsItem = _fileUtility.Get(parentPath);

            // FormatItemName lets a null name through and rejects a name that is empty after
            // formatting.
            item.Name = FormatItemName(item.Name);

            DirectoryInfo dirItemNew = null;
            _authService.RunImpersonated(() =>
            {
                // The new folder path is built by joining the parent's full name and the formatted
                // name with a backslash.
                dirItemNew = new DirectoryInfo(fsItem.FullName + "\\" + item.Name);
                if (dirItemNew.Exists)
                {
                    // If the folder exists and overwrite is true, execution falls through to
                    // Create, which leaves an existing directory in place rather than replacing
                    // it.
                    if (!overwrite)
                    {
                        throw new ODataException(HttpStatusCode.Conflict, "Folder already exists");
                    }
                }

                dirItemNew.Create();
                // Refresh reloads the cached state of this DirectoryInfo after Create, so the
                // conversion sees the folder as existing.
                dirItemNew.Refresh();
            });

            // Known roots are updated against the parent id and parent item, not the new folder.
            var updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, fsItem, knownRoots);
            // converting to odata
            return _ns.ToOData(dirItemNew, requestUri,updatedKnownRoots);
        }

        /// <summary>
        /// Get the parent item of the specified item.
        /// </summary>
        /// <param name="parentId">The base64 encoded path to the file.</param>
        /// <param name="requestUri">URI of the API request.</param>/
        /// <param name="knownRoots">Container holding roots accessible by the user for the current connector instance.</param>
        /// <returns>The item of the parent.</returns>
        public Item GetParent(string parentId, Uri requestUri, KnownRootsContainer knownRoots)
        {
            string fsPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            FileSystemInfo fsItem = _fileUtility.Get(fsPath);
            // The "Parent" context is passed so the conversion fills in the Parent property, which
            // is the only part returned.
            ODataContext odataContext = new ODataContext(requestUri, "Parent");
            var updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, fsItem, knownRoots);
            Item odataItem = _ns.ToOData(fsItem, requestUri, updatedKnownRoots, null, odataContext, requestedId: parentId);
            return odataItem.Parent;
        }

        /// <summary>
        /// Retrieves the children of the item with the specified identifier asynchronously.
        /// </summary>
        /// <param name="parentId">The base64 encoded path to the file.</param>
        /// <param name="requestUri">URI of the API request.</param>/
        /// <param name="knownRoots">Container holding roots accessible by the user for the current connector instance.</param>
        /// <returns>Item object of the children of the folder.</returns>
        public ODataFeed<Item> GetChildren(string parentId, Uri requestUri, KnownRootsContainer knownRoots)
        {
            string fsPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            // check if folder - otherwise return error
            if (!_fileUtility.IsFolder(fsPath))
            {
                throw new ODataException(HttpStatusCode.NotFound, "Children is a property of Folders.");
            }

            FileSystemInfo fsItem = _fileUtility.Get(fsPath);
            ODataContext odataContext = new ODataContext(requestUri, "Children");
            var updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, fsItem, knownRoots);
            // The full folder item, children included, is converted once, and its Children are
            // then wrapped in a feed under the "Children" context.
            var odataItem = _ns.ToOData(fsItem, requestUri, updatedKnownRoots, null, odataContext, null,requestedId:parentId);

            _fileLockEnumeration.FillFileLockInfoForItem(odataItem).ExecuteSync();

            return new ODataFeed<Item>(((Folder)odataItem).Children, "Items", odataContext);
        }

        /// <summary>
        /// Searches the items by using the specified criteria and according to the specified configuration.
        /// </summary>
        /// <param name="parentId">The base64 encoded path to the file.</param>
        /// <param name="query">A free-text search string explicitly to search for.</param>
        /// <param name="recursive">Specifies whether to also return all child items that match all the specified criteria. If this property is false, only direct child items will be considered as search results.</param>
        /// <param name="requestUri">URI of the API request.</param>/
        /// <returns>List of Item objects, based on the search criterias.</returns>
        public ODataFeed<Item> Search(string parentId, string query, bool recursive, Uri requestUri)
        {
            // Search uses neither known roots nor cookies, so the whole search, including the
            // recursive walk, is left to `_ns.ToODataSearchFeed`.
            string fsPath = _fileUtility.GetDecryptedFolderPathById(parentId);

            // check if folder - otherwise return error
            if (!_fileUtility.IsFolder(fsPath))
            {
                throw new ODataException(HttpStatusCode.NotFound, "Search is a property of Folders");
            }

            ODataContext odataContext = new ODataContext(requestUri, "Search");

            return _ns.ToODataSearchFeed(fsPath, query, requestUri, recursive, odataContext);
        }

        /// <summary>
        /// Updates the item with the specified identifier asynchronously.
        /// </summary>
        /// <param name="id">The base64 encoded path to the file.</param>
        /// <param name="item">The folder item containing the changes to apply.</param>
        /// <param name="requestUri">URI of the API request.</param>
        /// <param name="knownRoots">Container holding roots accessible by the user for the current connector instance.</param>/
        /// <returns>Updated folder item.</returns>
        public async Task<Item> Update(string id, Item item, Uri requestUri, KnownRootsContainer knownRoots)
        {
            string decryptedFolderPath = _fileUtility.GetDecryptedFolderPathById(id);
            FileSystemInfo fsItem = _fileUtility.Get(decryptedFolderPath);

            string newParentPath = null;
            // A parent id in the body means a move; without it the item stays in its current
            // folder and only the name may change.
            if (item.Parent?.Id!=null)
                newParentPath = _fileUtility.GetDecryptedFolderPathById(item.Parent.Id);
                        
            // The new name falls back from Name to FileName to the current name, so a body with
            // neither keeps the name and the call becomes a pure move.
            string requestItemName = item.Name ?? item.FileName ?? fsItem.Name;
            string newName = _inputParameterValidator.SanitizeFileName(requestItemName);

            if (fsItem is DirectoryInfo folder)
            {
                newParentPath = newParentPath ?? folder.Parent.FullName;
                string newFolderPath = Path.Combine(newParentPath, newName);

                // An existing folder at the destination raises an error before any move is tried.
                _authService.RunImpersonated(() => _fileUtility.ThrowExceptionOnDirectoryExists(newFolderPath));
                try
                {
                    _authService.RunImpersonated(() => folder.MoveTo(newFolderPath));
                }
                catch (IOException ex)
                {
                    // Without the lock feature an IOException is passed on unchanged; with it the
                    // move is tried again after releasing locks inside the folder.
                    if (!_cicoUtility.IsCICOEnabled())
                    { throw; }

                    _logger.LogDebug(ex, $"Patch - Move failed from {folder.FullName} to {newFolderPath}. Trying to release locks, if any.");
                    // The bare `throw` rethrows the original IOException when the retry reports
                    // failure, including the case where the folder held no locked files.
                    if (!await ReleaseLocksAndMoveFolder(folder.FullName, newFolderPath))
                        throw;
                }
                // Refresh reloads the cached state of the DirectoryInfo under the impersonated
                // identity after the move.
                _authService.RunImpersonated(() => folder.Refresh());
            }
            else
            {
                FileInfo file = (FileInfo)fsItem;
                newParentPath = newParentPath ?? file.Directory.FullName;
                // A file locked by another user cannot be renamed or moved. A file locked by the
                // caller is unlocked as a temporary operation so the move can go ahead, and the
                // lock is taken again afterwards.
                LockedFileInfo fileLockInfo = await _cicoService.GetLockedFileInfo(decryptedFolderPath);
                if (fileLockInfo != null)
                {
                    string currentUser = _userUtil.GetCurrentUserName();
                    if (!string.Equals(fileLockInfo.UserName, currentUser, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrFileEditNotAllowedDuringLock);
                    }
                    if (!await _cicoService.UnlockFile(decryptedFolderPath, true))
                        throw new ODataException(System.Net.HttpStatusCode.InternalServerError, "Lock on the file could not released");
                }

                string newFilePath = Path.Combine(newParentPath, newName);
                // Throw an error if there's already a file with the same name in the new destination.
                try
                {
                    _authService.RunImpersonated(() =>
                    {
                        // The existence check is skipped when the name is unchanged (ordinal
                        // comparison), so a same-name move to a new parent goes straight to
                        // MoveTo.
                        if (!newName.Equals(fsItem.Name))
                        {
                            _fileUtility.ThrowExceptionOnFileExists(newFilePath);
                        }
                        file.MoveTo(newFilePath);
                        file.Refresh();
                    });
                }
                catch
                {
                    // On any failure the lock is put back on the original path before the error is
                    // rethrown; a failure to relock is only logged so the original error is not
                    // hidden.
                    if (fileLockInfo != null)
                    {
                        try
                        {
                            await _cicoService.LockFile(decryptedFolderPath, fileLockInfo.UserId, true, decryptedFolderPath);
                        }
                        catch (Exception lockEx)
                        {
                            _logger.LogWarning(lockEx, "Patch - Could not reacquire lock for file " + decryptedFolderPath);
                        }
                    }
                    throw;
                }

                if (fileLockInfo != null)
                {
                    try
                    {
                        // After a successful move the lock is taken on the new path, with the
                        // original path passed as the last argument.
                        await _cicoService.LockFile(newFilePath,fileLockInfo.UserId, true, decryptedFolderPath);
                    }
                    catch (Exception ex)
                    {
                        _logger.LogWarning(ex, "Patch - Could not reacquire lock for file " + newFilePath);
                    }
                }
            }

            // The response is built from a fresh lookup of the destination path, not from the
            // moved object.
            var fsItemNew = _fileUtility.Get(Path.Combine(newParentPath, newName));

            Item itemResponse = _ns.ToOData(fsItemNew, requestUri, knownRoots);
            try
            {
                //Publish Event

                var (apiClient, MeldaRixUSer) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync();
                // The event id is made the same way as variable-path ids: `fsItem.FullName` is
                // AES-encrypted with the on-premise key and then encoded.
                string fid = ConnectorUtils.EncodeId(this._onPremise.EncryptKeyAES(fsItem.FullName, this._onPremise.GetEncryptionKey()));
                await _eventHandler.PublishConnectorUpdateEvent(apiClient, _mapper.Map<Api.Client.Models.Item>(itemResponse), connectorProtocol: "CIFS", fid, MeldaRixUSer);
            }
            catch (Exception ex)
            {
                // The rename has already happened, so a publish failure is logged and the updated
                // item is still returned.
                _logger.LogWarning(ex, "Failed to publish rename event.");
            }
            

            return itemResponse;

        }

        /// <summary>
        /// Deletes the item with the specified identifier asynchronously.
        /// </summary>
        /// <param name="id">The base64 encoded path to the file.</param>
        /// <param name="requestUri">URI of the API request.</param>/
        /// <returns>A completed task.</returns>
        public async Task Delete(string id, Uri requestUri)
        {
            string decryptedFolderPath = _fileUtility.GetDecryptedFolderPathById(id);
            FileSystemInfo fsItem = _fileUtility.Get(decryptedFolderPath);
            // The item is converted before deletion because the path no longer exists afterwards,
            // and the delete event needs it.
            Item item = _ns.ToOData(fsItem, requestUri);

            if (fsItem is DirectoryInfo directoryItem)
            {
                // With the lock feature on, folder deletion goes through the helper so locks on
                // files inside can be released first and restored if the delete fails.
                if (_cicoUtility.IsCICOEnabled())
                {
                    await ReleaseLocksAndDeleteFolder(fsItem.FullName);
                }
                else
                {
                    _authService.RunImpersonated(() => directoryItem.Delete(true));
                }
            }
            else
            {
                // Stays true for unlocked files, so they are deleted without contacting the lock
                // service again.
                bool unlocked = true;
                LockedFileInfo fileLockInfo = await _cicoService.GetLockedFileInfo(decryptedFolderPath);
                if (fileLockInfo != null)
                {
                    // if the file is locked by a different user, reject the delete request. Client can checkin and delete the file
                    string currentUser = _userUtil.GetCurrentUserName();
                    if (!string.Equals(fileLockInfo.UserName, currentUser, StringComparison.OrdinalIgnoreCase))
                    {
                        throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrFileDeleteNotAllowedDuringLock);
                    }
                    // Unlike Update, the unlock is not temporary, because the file is about to be
                    // removed; a false result blocks the delete with a 500.
                    unlocked = await _cicoService.UnlockFile(decryptedFolderPath, temporaryOperation: false);
                }
                if (unlocked)
                {
                    _authService.RunImpersonated(() => fsItem.Delete());
                }
                else
                {
                    throw new ODataException(HttpStatusCode.InternalServerError, "Lock on the file could not released");
                }
            }

            try
            {
                //Publish Event

                var (apiClient, MeldaRixUSer) = await _meldaRixClientFactory.GetMeldaRixClientDetailsAsync();
                // The delete event carries the item converted before deletion; a publish failure
                // is only logged because the delete has already happened.
                await _eventHandler.PublishConnectorDeleteEvent(apiClient, _mapper.Map<Api.Client.Models.Item>(item), connectorProtocol: "CIFS", ownerObj: MeldaRixUSer);
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish delete event.");
            }
        }

        /// <summary>
        /// Copies the item to the target folder asynchronously.
        /// </summary>
        /// <param name="parentId">The base64 encoded path to the file.</param>
        /// <param name="targetId">The base64 encoded path to the target folder.</param>
        /// <param name="requestUri">URI of the API request.</param>
        /// <param name="knownRoots">Container holding roots accessible by the user for the current connector instance.</param>/
        /// <returns>The item of the copy.</returns>
        public async Task<Item> Copy(string parentId, string targetId, Uri requestUri, KnownRootsContainer knownRoots)
        {
            string decryptedFolderPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            string decryptedTargetPath = _fileUtility.GetDecryptedFolderPathById(targetId);

            FileSystemInfo fsItem = _fileUtility.Get(decryptedFolderPath);
            FileSystemInfo fsTargetItem = _fileUtility.Get(decryptedTargetPath);
            // Known roots are updated from the source id and source item, and the copy's response
            // is built against them.
            var updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, fsItem, knownRoots);

            // `_fileUtility.Copy` runs under impersonation, and its return value is the new copy
            // that is converted for the response.
            FileSystemInfo fsItemCopy = _authService.RunImpersonated(() => _fileUtility.Copy(fsItem, fsTargetItem, false),null);

            Item itemResponse = _ns.ToOData(fsItemCopy, requestUri, updatedKnownRoots);

            try
            {
                //Publish Event

                var apiClient = await _meldaRixClientFactory.GetMeldaRixClientAsync();
                // Unlike Update and Delete, this event is sent without the owner value from
                // `GetMeldaRixClientDetailsAsync`, using only the client.
                await _eventHandler.PublishConnectorCopyEvent(apiClient, _mapper.Map<Api.Client.Models.Item>(itemResponse), "CIFS");
            }
            catch (Exception ex)
            {
                _logger.LogWarning(ex, "Failed to publish event.");
            }

            return itemResponse;


        }

        /// <summary>
        /// Retrieves the information about the item with the specified identifier asynchronously.
        /// </summary>
        /// <param name="parentId">The base64 encoded path to the file.</param>
        /// <param name="requestUri">URI of the API request.</param>
        /// <param name="knownRoots">Container holding roots accessible by the user for the current connector instance.</param>
        /// <returns>Retrived Iten info.</returns>
        public ItemInfo GetInfo(string parentId, Uri requestUri, KnownRootsContainer knownRoots)
        {
            string fsPath = _fileUtility.GetDecryptedFolderPathById(parentId);
            FileSystemInfo fsItem = _fileUtility.Get(fsPath);

            ODataContext odataContext = new ODataContext(requestUri, "Info");
            var updatedKnownRoots = _fileUtility.SetCookiesForV1Call(parentId, fsItem, knownRoots);
            var odataItem = _ns.ToOData(fsItem, requestUri, updatedKnownRoots, null, odataContext, requestedId: parentId);

            // Info is read from either a Folder or a File; any other item type, or a missing Info,
            // ends in a 404.
            ItemInfo itemInfo =
                (odataItem as Folder) != null ? ((Folder)odataItem).Info :
                (odataItem as Api.Models.File) != null ? ((Api.Models.File)odataItem).Info : null;

            if (itemInfo == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "No permissions found.");
            }

            return itemInfo;
        }

        /// <summary>
        /// Known roots and the encryption key are resolved before impersonation; only building the
        /// breadcrumb chain and its feed runs under the impersonated identity.
        /// </summary>
        public ODataFeed<Item> GetBreadcrumbs(string parentId, string path, Uri requestUri, KnownRootsContainer knownRoots)
        {
            var decryptedId = this._fileUtility.GetDecryptedFolderPathById(parentId);
            var fsItem = this._fileUtility.Get(decryptedId);
            var updatedKnownRoots = this._fileUtility.SetCookiesForV1Call(parentId, fsItem, knownRoots);
            var encryptionKey = this._onPremise.GetEncryptionKey();

            // Use the connector identity.
            return this._authService.RunImpersonated(() =>
            {
                var breadcrumbs = _ns.GetBreadcrumbs(fsItem, updatedKnownRoots, encryptionKey, requestUri);
                return _ns.CreateFeed(breadcrumbs, "Items", requestUri);
            });
        }

        /// <summary>
        /// Returns true only when the folder held locked files and the move then succeeded. Callers
        /// treat false as "rethrow the first move error".
        /// </summary>
        private async Task<bool> ReleaseLocksAndMoveFolder(string sourcePath, string destinationPath)
        {
            Dictionary<string, LockedFileInfo> lockInfo;
            try
            {
                lockInfo = await _cicoService.ReleaseLocksForFolderOps(sourcePath);
            }
            catch (Exception ex) when (ex.Message.Equals(AppResources.LockedByDifferentUser))
            {
                DirectoryInfo sourceDirectoryInfo = new DirectoryInfo(sourcePath);
                DirectoryInfo destinationDirectoryInfo = new DirectoryInfo(destinationPath);
                // Changing case of folder name is considered as rename. Directory.Move() should not fail for such case.
                if(sourceDirectoryInfo.Parent.FullName.Equals(destinationDirectoryInfo.Parent.FullName, StringComparison.InvariantCultureIgnoreCase))
                {
                    throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrCannotRenameFolderWhileFileCheckedOut);
                }
                throw new ODataException(HttpStatusCode.BadRequest, AppResources.ErrCannotMoveFolderWhileFileCheckedOut);
            }

            // No released locks means the first IOException was not caused by locks, so the move
            // is not retried.
            if (lockInfo == null || lockInfo.Count == 0)
            {
                this._logger.LogError("ReleaseLocksAndMoveFolder - " + sourcePath + " does not contain any checked out files");
                return false;
            }

            bool moveSucceeded = false;
            try
            {
                _authService.RunImpersonated(() => Directory.Move(sourcePath, destinationPath));
                moveSucceeded = true;
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "ReleaseLocksAndMoveFolder error");
            }
            finally
            {
                // Runs whether or not the move worked; the flag tells the lock service whether the
                // locks belong at the destination or back at the source.
                await _cicoService.ReacquireLocksAfterFolderOps(lockInfo, sourcePath, destinationPath, moveSucceeded);
            }

            return moveSucceeded;

        }

        /// <summary>
        /// Both paths are resolved with GetFullPath first, so "..\" segments cannot slip past.
        /// Equal paths count as inside. A separator is added to the base before the prefix test:
        /// with base "C:\Share\A", candidate "C:\Share\AB\x" fails the test against "C:\Share\A\",
        /// while "C:\Share\A\x" passes. Comparison ignores case.
        /// </summary>
        private static bool IsPathWithinFolder(string basePath, string candidatePath)
        {
            string baseFull = Path.GetFullPath(basePath);
            string candidateFull = Path.GetFullPath(candidatePath);
            if (string.Equals(Path.TrimEndingDirectorySeparator(candidateFull), Path.TrimEndingDirectorySeparator(baseFull), StringComparison.OrdinalIgnoreCase))
            {
                return true;
            }
            if (!Path.EndsInDirectorySeparator(baseFull))
            {
                baseFull += Path.DirectorySeparatorChar;
            }
            return candidateFull.StartsWith(baseFull, StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Null is rejected only when nullAllowed is false; CreateFolder uses the default, so a
        /// null name is returned as null. A non-null name that formats to zero length is rejected
        /// with 400.
        /// </summary>
        private string FormatItemName(string name, bool nullAllowed = true)
        {
            if (name == null && !nullAllowed)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Name is mandatory");
            }

            if (name != null)
            {
                name = _fileUtility.FormatForFileSystem(name);
                if (name.Length == 0)
                {
                    throw new ODataException(HttpStatusCode.BadRequest, "Name must not be empty");
                }
            }
            return name;
        }



        /// <summary>
        /// Unlike the move helper, this deletes even when no locks were released, and it reacquires
        /// locks only when the delete fails.
        /// </summary>
        private async Task ReleaseLocksAndDeleteFolder(string folderPath)
        {
            Dictionary<string, LockedFileInfo> lockInfo;
            try
            {
                lockInfo = await _cicoService.ReleaseLocksForFolderOps(folderPath);
            }
            catch (Exception ex) when (ex.Message.Equals(AppResources.LockedByDifferentUser))
            {
                // A lock held by another user is raised as a plain Exception carrying the resource
                // message, not as an ODataException.
                throw new Exception(AppResources.ErrCannotDeleteFolderWhileFileCheckedOut);
            }

            if (lockInfo == null || lockInfo.Count == 0)
            {
                this._logger.LogDebug("ReleaseLocksAndDeleteFolder - " + folderPath + " does not contain any checked out files");
            }

            try
            {
                _authService.RunImpersonated(() => Directory.Delete(folderPath, true));
            }
            catch (Exception ex)
            {
                this._logger.LogError(ex, "ReleaseLocksAndDeleteFolder error");
                // Locks are put back on the original folder, with no destination and a failed
                // flag, before the error is rethrown.
                await _cicoService.ReacquireLocksAfterFolderOps(lockInfo, folderPath, null, false);
                throw;
            }
        }
    }
}
