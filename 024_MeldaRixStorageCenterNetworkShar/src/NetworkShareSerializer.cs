/*
 * Converts file-system entries on a network share into OData Item, Folder and File objects. Each
 * id is made by encrypting the entry's full name with the key from NSOnPremise and the connector
 * session's IV and S, then encoding the result. ToOData is the centre: it reads attributes inside
 * _authService.RunImpersonated, then expands Info, Children, Favorite, Zone and Parent as the
 * ODataContext asks, recursing through ToODataFeed for children and through itself for parents.
 * GetPathToRoot and GetPath walk upward to an entry in KnownRootsContainer and build a
 * slash-separated path of encoded ids, which ToOData and GetBreadcrumbs reuse. Navigate derives a
 * child context for each navigation property, and ShouldExpand matches that context's path against
 * the $expand list.
 */
using System;
using System.Collections.Generic;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using AutoMapper;
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter.Connectors;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.HttpContextUtils;
using File = MeldaRix.Api.Models.File;


namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;

/// <summary>
/// The connector session is captured when the instance is built, so every id made by this instance
/// uses that session's IV and S.
/// </summary>
public class NetworkShareSerializer : INetworkShareSerializer
{
    private readonly IFileUtility _fileUtility;
    private readonly IPermissionHelper _permissionHelper;
    private readonly IHttpContextWrapper _httpContext;
    private readonly IAuthService _authService;
    private readonly IMapper _mapper;
    private readonly ILogger<NetworkShareSerializer> _logger;
    /// <summary>
    /// Read once from the request items under the key connectorSession; its IV and S go into every
    /// id encryption here.
    /// </summary>
    private readonly ConnectorSession _connectorSession;

    /// <summary>
    /// The parameterless form builds default helpers, including a FileUtilityWrapper.
    /// </summary>
    public NetworkShareSerializer() : this(new PermissionHelper(), new HttpContextWrapper(), new AuthService(), new FileUtilityWrapper())
    {
    }

    /// <summary>
    /// Only fileUtility is required, and a null value for it throws ArgumentNullException. Null
    /// permission, context or auth arguments fall back to new default instances.
    /// </summary>
    public NetworkShareSerializer(IPermissionHelper permissionHelper, IHttpContextWrapper httpContext, IAuthService authService, IFileUtility fileUtility)
    {
        _connectorSession = httpContext.Items["connectorSession"] as ConnectorSession;
        _permissionHelper = permissionHelper ?? new PermissionHelper();
        _httpContext = httpContext ?? new HttpContextWrapper();
        _authService = authService ?? new AuthService();
        _fileUtility = fileUtility ?? throw new ArgumentNullException(nameof(fileUtility));

        _mapper = SFClientModelMapper.GetMapper();
        _logger = new SzcLogger<NetworkShareSerializer>();
    }

    /// <summary>
    /// Converts each entry with ToOData, passing parentInfo so that files can inherit the folder's
    /// child-delete right. Entries that throw are logged at debug level and skipped, null results
    /// are dropped, and hidden entries are kept only when ShowHiddenItems is set.
    /// </summary>
    public ODataFeed<Item> ToODataFeed(IEnumerable<FileSystemInfo> items, KnownRootsContainer knownRoots, Uri requestUri, string parentPath = null, ODataContext context = null, string navigationProperty = null, ItemInfo parentInfo = null)
    {
        var feed = new List<Item>();
        // Read once before the loop, so every entry in one call is filtered with the same setting.
        var showHiddenItems = V6Config.Get<NetworkShareConnectorOptions>().ShowHiddenItems;
        foreach (FileSystemInfo fileItem in items)
        {
            try
            {
                Item odataItem = ToOData(fileItem, requestUri, knownRoots, parentPath, context, navigationProperty, parentInfo: parentInfo);
                if (odataItem != null)
                {
                    if (!(odataItem.IsHidden ?? false) || showHiddenItems)
                    {
                        feed.Add(odataItem);
                    }
                }
            }
            catch (Exception e)
            {
                _logger.LogDebug(e, "Exception thrown.");
                // if we can't convert FileSystemInfo to OData item, just skip it in the feed
            }
        }

        return CreateFeed(feed, "Items", requestUri, context, navigationProperty);
    }

    /// <summary>
    /// Uses the same encryption and encoding steps that ToOData uses for folder ids, applied to the
    /// raw path.
    /// </summary>
    public Folder CreateFolder(string path, ODataContext context = null)
    {
        string encryptionKey = NSOnPremise.GetEncryptionKey();

        return new Folder(ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64Extended(path, encryptionKey, _connectorSession.IV, _connectorSession.S)), context);
    }

    /// <summary>
    /// Builds one Item for an entry. Reading the attributes and encrypting the id happen first,
    /// inside impersonation, and a missing entry raises NotFound at that point. Folders and files
    /// then take separate branches. Each expansion below runs only when ShouldExpand approves it
    /// for the derived context.
    /// </summary>
    public Item ToOData(FileSystemInfo fileItem, Uri requestUri, KnownRootsContainer knownRoots = null, string parentPath = null, ODataContext context = null, string navigationProperty = null, string requestedId = null, ItemInfo parentInfo = null)
    {
        // The context becomes a child of the caller's context for navigationProperty, so nested
        // expansions see paths such as Children/Info.
        context = Navigate(context, navigationProperty, requestUri);

        // These locals are assigned inside the RunImpersonated lambdas and read after them, so
        // each lambda must finish before the step that uses its values.
        Item odataItem = null;
        string encryptionKey = NSOnPremise.GetEncryptionKey();
        string path = null;
        DirectoryInfo parent = null;
        string encryptedItemId = null;
        string itemId = null;
        bool isDirectory = false;

        // Only the byte lengths of the session values are logged.
        _logger.LogDebug($"{nameof(ToOData)}:: connectorSession.IV={_connectorSession?.IV?.Length} bytes");
        _logger.LogDebug($"{nameof(ToOData)}:: connectorSession.S={_connectorSession?.S?.Length} bytes");

        _authService.RunImpersonated(() =>
        {
            itemId = fileItem.FullName;
            encryptedItemId = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64Extended(itemId, encryptionKey, _connectorSession.IV, _connectorSession.S));
            _logger.LogDebug("ToOData:: itemId=" + itemId);
            _logger.LogDebug("ToOData:: encryptedItemId=" + encryptedItemId);

            if (!fileItem.Exists)
            {
                throw new ODataException(System.Net.HttpStatusCode.NotFound, "Item not found");
            }

            // A set Directory attribute flag selects the folder branch, and the entry is then cast
            // to DirectoryInfo or FileInfo to match.
            isDirectory = (fileItem.Attributes & FileAttributes.Directory) == FileAttributes.Directory;
        });

        if (isDirectory)
        {
            DirectoryInfo dir = null;
            _authService.RunImpersonated(() =>
            {
                dir = (DirectoryInfo)fileItem;

                // The Parent expansion passes the id it already knows for this folder. That id is
                // kept and decrypted back into itemId, replacing the freshly encrypted one, so the
                // parent's id equals the last segment of the child's path.
                if (requestedId != null)
                {
                    string decodedItemId = ConnectorUtils.DecodeId(requestedId);
                    itemId = EncryptionService.Instance.DecryptFromBase64(decodedItemId, encryptionKey);
                    encryptedItemId = requestedId;
                }

                _logger.LogDebug("ToOData:: isDirectory: itemId=" + itemId);
                _logger.LogDebug("ToOData:: isDirectory: encryptedItemId=" + encryptedItemId);

                odataItem = new Folder(encryptedItemId, context)
                {
                    IsHidden = (fileItem.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden,
                };
                // parent feeds both GetPath and the Parent expansion, and it is null at a
                // file-system root.
                parent = dir.Parent;
            });

            // A caller-supplied parentPath skips the upward walk; otherwise the path is built from
            // the parent directory. If that yields nothing and this folder is itself a known root,
            // the root's ItemIdPath is used instead.
            path = parentPath ?? GetPath(parent, knownRoots, encryptionKey);
            if (string.IsNullOrEmpty(path) && knownRoots != null && knownRoots.ContainsKey(encryptedItemId))
            {
                path = knownRoots[encryptedItemId].ItemIdPath;
            }

            if (context.ShouldExpand("Info"))
            {
                // Write rights need both the IsWriteEnable option and a passing write probe in
                // this folder, while download and view are granted regardless. The probe runs only
                // when Info is expanded.
                bool readWriteAccess = V6Config.Get<NetworkShareConnectorOptions>().IsWriteEnable && IsWriteAllowedWithImpersonation(dir);

                ((Folder)odataItem).Info = new ItemInfo(encryptedItemId, Navigate(context, "Info", requestUri))
                {
                    CanAddFolder = readWriteAccess,
                    CanAddNode = readWriteAccess,
                    CanDeleteCurrentItem = readWriteAccess,
                    CanDeleteChildItems = readWriteAccess,
                    CanDownload = true,
                    CanUpload = readWriteAccess,
                    CanView = true,
                };
            }

            if (context.ShouldExpand("Children"))
            {
                // Read access is checked before listing, and a failed check gives BadRequest.
                if (!IsReadAllowedWithImpersonation(dir))
                {
                    throw new ODataException(System.Net.HttpStatusCode.BadRequest, Resources.AppResources.ErrUserDoesNotHaveReadAccess);
                }

                // Listing errors from IO or denied access become Forbidden. Each child gets this
                // folder's path plus its id as parentPath, so none of them walks up the tree
                // again. Each child also gets this folder's Info as parentInfo.
                FileSystemInfo[] infos = _authService.RunImpersonated(() =>
                {
                    try
                    {
                        return dir.GetFileSystemInfos();
                    }
                    catch (IOException ex)
                    {
                        throw new ODataException(System.Net.HttpStatusCode.Forbidden, ex.Message);
                    }
                    catch (UnauthorizedAccessException ex)
                    {
                        throw new ODataException(System.Net.HttpStatusCode.Forbidden, ex.Message);
                    }
                });
                ((Folder)odataItem).Children = ToODataFeed(infos, knownRoots, requestUri, path + "/" + encryptedItemId, context, "Children", (odataItem as Folder).Info).Feed;
            }

            if (context.ShouldExpand("Favorite"))
            {
                // The favorite is looked up for the current user's identity name, with the item
                // first mapped to the client model; the result is then mapped back into the API
                // model.
                string userEmail = _httpContext.User.Identity.Name;
                MeldaRix.Api.Client.Models.Favorite favorite = FavoritesUtil.GetFavoriteForItem(ConnectorUtils.GetSfApiUrl(), userEmail, _mapper.Map<MeldaRix.Api.Client.Models.Item>(odataItem));

                odataItem.Favorite = _mapper.Map<Api.Models.Favorite>(favorite);
            }

            // Folders report their last write time as ProgenyEditDate.
            odataItem.ProgenyEditDate = fileItem.LastWriteTimeUtc;
            odataItem.CreationDate = fileItem.CreationTimeUtc;
        }
        else
        {
            string fileId = null;
            string encryptedFileId = null;

            _authService.RunImpersonated(() =>
            {
                var file = (FileInfo)fileItem;
                string date = file.LastWriteTimeUtc.ToString();
                // File ids combine the full name with the last write time, so a modified file gets
                // a new id. For example, C:\share\a.txt encrypts as "C:\share\a.txt?" followed by
                // the time as text, written by DateTime.ToString under the current culture.
                fileId = fileItem.FullName + "?" + date;
                encryptedFileId = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64Extended(fileId, encryptionKey, _connectorSession.IV, _connectorSession.S));

                _logger.LogDebug("ToOData:: isFile: fileId=" + fileId);
                _logger.LogDebug("ToOData:: isFile: encryptedFileId=" + encryptedFileId);

                // FileSizeInKB uses integer division, which truncates: 1500 bytes gives 1 and 1023
                // bytes gives 0.
                odataItem = new File(encryptedFileId, context)
                {
                    IsHidden = (fileItem.Attributes & FileAttributes.Hidden) == FileAttributes.Hidden,
                    FileSizeBytes = file.Length,
                    FileSizeInKB = (int)(file.Length / 1024)
                };
                parent = file.Directory;
            });

            // For files the path is that of the containing directory, found by the same upward
            // walk unless parentPath is given.
            path = parentPath ?? GetPath(parent, knownRoots, encryptionKey);

            // When the file is listed as a child, CanDeleteCurrentItem copies the folder's
            // CanDeleteChildItems and skips a second probe. Otherwise it needs IsWriteEnable and a
            // passing write probe in the parent directory.
            if (context.ShouldExpand("Info"))
            {
                ((File)odataItem).Info = new ItemInfo(encryptedFileId, Navigate(context, "Info", requestUri))
                {
                    CanDeleteCurrentItem = parentInfo != null ? parentInfo.CanDeleteChildItems : (V6Config.Get<NetworkShareConnectorOptions>().IsWriteEnable && IsWriteAllowedWithImpersonation(parent)),
                    CanDownload = true,
                    CanSend = true,
                    CanView = true,
                };
            }

            odataItem.CreationDate = fileItem.LastWriteTimeUtc;
        }

        // ZoneType is CloudZone when the configured ZoneId starts with zk, in any letter case, and
        // Zone otherwise; a null ZoneId gives Zone.
        if (context.ShouldExpand("Zone"))
        {
            string zoneId = V6Config.Get<StorageCenterOptions>().ZoneId;
            odataItem.Zone = new Zone(zoneId)
            {
                ZoneType = zoneId != null && zoneId.StartsWith("zk", StringComparison.OrdinalIgnoreCase) ? ZoneType.CloudZone : ZoneType.Zone
            };
        }

        if (context.ShouldExpand("Parent"))
        {
            if (parent != null)
            {
                // An entry that is itself a known root gets a stub Parent whose url is the root's
                // SymbolicLinkParent, instead of a converted parent folder.
                if (knownRoots != null && knownRoots.ContainsKey(encryptedItemId))
                {
                    // special case for symbolic link parent
                    odataItem.Parent = new Folder();
                    odataItem.Parent.url = knownRoots[encryptedItemId].SymbolicLinkParent;
                }
                else
                {
                    // The parent's id and the grandparent path come from splitting the path at its
                    // last slash: "/r/A/B" gives id "B" and parentOfParent "/r/A". A non-empty
                    // path with no slash leaves id null, and no Parent is set. An empty path makes
                    // the id by encrypting the parent's full name.
                    string id = null;
                    string parentOfParent = null;
                    if (!string.IsNullOrEmpty(path))
                    {
                        int index = path.LastIndexOf('/');
                        if (index >= 0)
                        {
                            parentOfParent = path.Substring(0, index);
                            id = path.Substring(index + 1, path.Length - index - 1);
                        }
                    }
                    else
                    {
                        id = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64Extended(_fileUtility.GetFullNameWithImpersonation(parent), encryptionKey, _connectorSession.IV, _connectorSession.S));
                    }

                    if (id != null)
                    {
                        // Recurses with requestedId so that the parent folder reuses the id taken
                        // from the path. The context derived for Parent decides whether more
                        // levels expand.
                        odataItem.Parent = ToOData(parent, requestUri, knownRoots, parentOfParent, context, "Parent", id, null);
                    }
                }
            }
        }

        // Common fields are set last. StreamID is the id built from the full name alone, so for
        // files it lacks the date part carried in the File id. Expiration is set to the maximum
        // UTC date, with -1 days.
        _authService.RunImpersonated(() =>
        {
            odataItem.ExpirationDate = DateTime.SpecifyKind(DateTime.MaxValue, DateTimeKind.Utc);
            odataItem.ExpirationDays = -1;
            odataItem.Name = fileItem.Name;
            odataItem.FileName = fileItem.Name;
            odataItem.StreamID = encryptedItemId;
            odataItem.Path = path;
        });

        return odataItem;
    }

    /// <summary>
    /// Walks upward from fileItem until it reaches an entry whose encoded id is a key in
    /// knownRoots, and returns the entries from that root down to fileItem, with reference set to
    /// the root. It returns an empty list when knownRoots is null or empty. It returns null when no
    /// known root lies above, or when reading a parent throws. Example: with root C:\s,
    /// C:\s\a\b.txt gives [C:\s, C:\s\a, C:\s\a\b.txt].
    /// </summary>
    public List<FileSystemInfo> GetPathToRoot(FileSystemInfo fileItem, KnownRootsContainer knownRoots, string encryptionKey, out RemoteReference reference)
    {
        DirectoryInfo parent;
        List<FileSystemInfo> pathToRoot = null;
        reference = null;

        if (knownRoots == null || knownRoots.Count == 0)
        {
            return new List<FileSystemInfo>();
        }

        // Root keys are matched with the same IV and S based call used to build item ids.
        string itemId = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64Extended(_fileUtility.GetFullNameWithImpersonation(fileItem), encryptionKey, _connectorSession.IV, _connectorSession.S));
        if (knownRoots.ContainsKey(itemId))
        {
            reference = knownRoots[itemId];
            pathToRoot = new List<FileSystemInfo>();
            pathToRoot.Add(fileItem);
        }
        else
        {
            // The parent is read through the attribute flag: Parent for directories and Directory
            // for files.
            parent = null;
            try
            {
                _authService.RunImpersonated(() =>
                {
                    if ((fileItem.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                    {
                        parent = ((DirectoryInfo)fileItem).Parent;
                    }
                    else
                    {
                        parent = ((FileInfo)fileItem).Directory;
                    }
                });
            }
            catch (Exception e)
            {
                // A failure while reading the parent is logged, and pathToRoot, still null here,
                // is returned.
                _logger.LogError(e, "FolderPermissions error");
                return pathToRoot;
            }

            // Reaching the top of the file system without a match leaves pathToRoot null, which
            // callers read as having no path.
            if (parent == null)
            {
                // check if this is a symbolic link and just return that if its the only thing in there
                if (reference != null)
                {
                    pathToRoot.Add(fileItem);
                }
            }
            else
            {
                // The recursion builds the list root first, and this entry is appended only when
                // an ancestor matched, so the order runs from root to leaf.
                pathToRoot = GetPathToRoot(parent, knownRoots, encryptionKey, out reference);
                if (reference != null)
                {
                    pathToRoot.Add(fileItem);
                }
            }
        }

        return pathToRoot;
    }

    /// <summary>
    /// Returns the root's ItemIdPath, followed by "/" and the encoded id of each entry from the
    /// root down, with a known root's own id replaced by its ChildItemId. Example: ItemIdPath "/x"
    /// and entries [root, a] give "/x/" + ChildItemId + "/" + the id of a. A null fileItem, no
    /// matching root, or null or empty knownRoots all give an empty string.
    /// </summary>
    public string GetPath(FileSystemInfo fileItem, KnownRootsContainer knownRoots, string encryptionKey)
    {
        RemoteReference reference = null;
        if (fileItem == null)
        {
            return "";
        }

        List<FileSystemInfo> pathToRoot = GetPathToRoot(fileItem, knownRoots, encryptionKey, out reference);
        if (pathToRoot == null)
        {
            return "";
        }

        StringBuilder sb = new StringBuilder();
        if (reference != null)
        {
            sb.Append(reference.ItemIdPath);
        }

        foreach (FileSystemInfo parent in pathToRoot)
        {
            sb.Append('/');
            var fullName = _fileUtility.GetFullNameWithImpersonation(parent);
            string id = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64Extended(fullName, encryptionKey, _connectorSession.IV, _connectorSession.S));
            // knownRoots is non-null here, because only a non-empty container yields a non-empty
            // list.
            if (knownRoots.ContainsKey(id))
            {
                id = knownRoots[id].ChildItemId;
            }

            sb.Append(id);
        }

        return sb.ToString();
    }

    /// <summary>
    /// Lists the ancestors of fileItem, root first; fileItem itself is not included. A failure
    /// while reading the parent becomes InternalServerError.
    /// </summary>
    public List<Item> GetBreadcrumbs(FileSystemInfo fileItem, KnownRootsContainer knownRoots, string encryptionKey, Uri requestUri, string parentPath = null, ODataContext context = null)
    {
        var breadcrumbs = new List<Item>();

        RemoteReference rootRef = null;
        DirectoryInfo parent = null;
        try
        {
            _authService.RunImpersonated(() =>
            {
                if ((fileItem.Attributes & FileAttributes.Directory) == FileAttributes.Directory)
                {
                    DirectoryInfo dir = (DirectoryInfo)fileItem;
                    parent = dir.Parent;
                }
                else
                {
                    FileInfo file = (FileInfo)fileItem;
                    parent = file.Directory;
                }
            });
        }
        catch(Exception ex)
        {
            throw new ODataException(System.Net.HttpStatusCode.InternalServerError, ex.Message);
        }

        if (parent != null)
        {
            var pathToRoot = GetPathToRoot(parent, knownRoots, encryptionKey, out rootRef);

            string parentFolderPath = null;
            // A root reached through a symbolic link starts the list with a deferred Item that
            // points at the link's parent URL. That root's ItemIdPath seeds the running path.
            if (rootRef != null && !string.IsNullOrEmpty(rootRef.SymbolicLinkId))
            {
                var item = new Item(rootRef.SymbolicLinkId, null);
                item.SetDeferred();
                item.url = rootRef.SymbolicLinkParent;
                breadcrumbs.Add(item);

                parentFolderPath = rootRef.ItemIdPath;
            }

            // parentFolderPath grows by one encoded id per ancestor, so after the first step each
            // ToOData call gets its own parent's path without walking up again. A null list gives
            // no entries.
            foreach (FileSystemInfo item in pathToRoot ?? new List<FileSystemInfo>())
            {
                Item odItem = ToOData(item, requestUri, knownRoots, parentFolderPath);
                string encodedNameWithImpersonation = EncryptionService.Instance.EncryptToBase64Extended(_fileUtility.GetFullNameWithImpersonation(item), encryptionKey, _connectorSession.IV, _connectorSession.S);
                string id = ConnectorUtils.EncodeId(encodedNameWithImpersonation);
                parentFolderPath = parentFolderPath + "/" + id;

                breadcrumbs.Add(odItem);
            }
        }

        return breadcrumbs;
    }

    /// <summary>
    /// A null context gives a fresh one from the request URI. A null navigationProperty returns the
    /// given context unchanged.
    /// </summary>
    public ODataContext Navigate(ODataContext context, string navigationProperty, Uri requestUri)
    {
        if (context == null)
        {
            context = new ODataContext(requestUri, navigationProperty);
        }
        else if (navigationProperty != null)
        {
            context = new ODataContext(context);
            // Appending works as follows: "" plus Children gives "Children", and "Children" plus
            // "Info" gives "Children/Info". NavigationProperty is cleared on the copy, so
            // ShouldExpand then matches only through Path and Expand.
            context.Path += (context.Path != "" ? "/" : "") + navigationProperty;
            context.NavigationProperty = null;
        }

        return context;
    }

    /// <summary>
    /// Checks to see if Read access is allowed (but with _authService.RunImpersonation applied)
    /// </summary>
    /// <param name="dirInfo">The directory for which read access will be checked</param>
    /// <returns>Returns true if ReadRights are allowed on the directory; impersonating "runas" user</returns>
    /// <remarks>This is used by clients that want to impersonate "runas" (since are already within the RunImpersonated function scope)</remarks>
    private bool IsReadAllowedWithImpersonation(DirectoryInfo dirInfo)
    {
        // When explicit verification is off, this returns true without calling the permission
        // helper.
        return (!V6Config.Get<NetworkShareConnectorOptions>().EnableExplicitReadPermissionVerification) || _authService.RunImpersonated(() =>
        {
            return _permissionHelper.CheckPermissionsOnDirectory(dirInfo, FileSystemRights.Read);
        });
    }

    /// <summary>
    /// Checks if writting is allowed in the the given directory (but with _authService.RunImpersonated applied)
    /// </summary>
    /// <param name="dirInfo">The directory for which write access will be checked</param>
    /// <returns>Returns true if rights are allowed on the directory; impersonating "runas" user</returns>
    /// <remarks>This is used by clients that want to impersonate "runas" (since are already within the RunImpersonated function scope)</remarks>
    protected bool IsWriteAllowedWithImpersonation(DirectoryInfo dirInfo)
    {
        // This option skips the probe and reports write access as granted.
        if (V6Config.Get<NetworkShareConnectorOptions>().DisableFolderWritePermissionVerification)
        {
            return true;
        }

        // Write access is probed by creating a temporary file in the directory, named with a
        // random eight-digit number and the extension .sf. The file is made hidden, read, then
        // deleted. If a file of that name already exists, no probe runs and the result stays true.
        // A failed create, attribute change, read or delete ends in the outer catch and returns
        // false.
        bool bWriteAccess = true;
        Random rnd = new Random();
        _logger.LogDebug($"Before Impersonate: {nameof(IsWriteAllowedWithImpersonation)}");
        try
        {
            _authService.RunImpersonated(() =>
            {
                // Next excludes its upper bound, so the name always has eight digits, from
                // 10000000 to 99999998.
                string findfile = rnd.Next(10000000, 99999999).ToString();
                string findfilepath = dirInfo.FullName + "\\" + findfile + ".sf";

                if (!System.IO.File.Exists(findfilepath))
                {
                    try
                    {
                        using (System.IO.FileStream file = new System.IO.FileStream(findfilepath, System.IO.FileMode.CreateNew, System.IO.FileAccess.Write))
                        {
                            bWriteAccess = true;
                        }
                    }
                    catch
                    {
                        // The exception is rethrown so the outer catch logs it and returns false.
                        bWriteAccess = false;
                        throw;
                    }

                    if (bWriteAccess)
                    {
                        System.IO.File.SetAttributes(findfilepath, FileAttributes.Hidden);
                        using (System.IO.FileStream ts = new System.IO.FileStream(findfilepath, System.IO.FileMode.Open, System.IO.FileAccess.Read))
                        {
                            using (System.IO.StreamReader tr = new System.IO.StreamReader(ts))
                            {
                                tr.ReadLine();
                            }
                        }

                        System.IO.File.Delete(findfilepath);
                    }
                }
            });
        }
        catch (Exception e)
        {
            bWriteAccess = false;
            _logger.LogError(e, "IsWriteAllowedWithImpersonation error");
        }

        return bWriteAccess;
    }

    /// <summary>
    /// Converts search results with no known roots, so each item's path comes out empty. Unlike
    /// ToODataFeed, a conversion error stops the whole search, and hidden entries are not filtered
    /// out.
    /// </summary>
    public ODataFeed<Item> ToODataSearchFeed(string folderPath, string query, Uri requestUri, bool recursive = true, ODataContext context = null, string navigationProperty = null)
    {
        var feed = new List<Item>();

        var searchResults = _fileUtility.GetSearchResults(folderPath, query, recursive);
        foreach (var searchItem in searchResults)
        {
            Item item = ToOData(searchItem, requestUri, null, null, context, navigationProperty);

            feed.Add(item);
        }

        return CreateFeed(feed, "Items", requestUri, context, navigationProperty);
    }

    /// <summary>
    /// ApplyFilters runs before ApplyPagingFilters. Passing applyPagingFilters as false returns the
    /// filtered list without paging.
    /// </summary>
    public ODataFeed<T> CreateFeed<T>(List<T> data, string entitySet, Uri requestUri, ODataContext context = null, string navigationProperty = null, bool applyPagingFilters = true)
        where T : ODataObject
    {
        context = Navigate(context, navigationProperty, requestUri);

        var feed = new ODataFeed<T>(null!, entitySet, context)
        {
            Feed = data
        };

        feed.ApplyFilters();

        if (applyPagingFilters)
        {
            feed.ApplyPagingFilters();
        }

        return feed;
    }
}

/// <summary>
/// One HttpContextWrapper is shared by every call, so ShouldExpand reads whatever request URL the
/// wrapper reports at that moment.
/// </summary>
internal static class ODataContextExtensionMethods
{
    private static readonly IHttpContextWrapper _httpContext = new HttpContextWrapper();

    /// <summary>
    /// Decides whether a property is expanded. A null context, or one with no Expand entries and no
    /// NavigationProperty, gives false. A NavigationProperty equal to the property gives true.
    /// Otherwise the context path plus the property is matched as a prefix of each Expand entry.
    /// </summary>
    public static bool ShouldExpand(this ODataContext context, string property)
    {
        if (context == null || (context.Expand.Count == 0 && context.NavigationProperty == null))
        {
            return false;
        }
        else if (context.NavigationProperty == property)
        {
            return true;
        }
        else
        {
            string expand = (string.IsNullOrEmpty(context.Path) ? "/" + property : context.Path + "/" + property);
            expand = expand.TrimStart('/');

            //Workaround for an issue where some client-side url's include $expand in the request url if parent/children
            // expansion is desired when navigating a children collection - which should not be happening
            string trimmedUrlPath = _httpContext.Request.Url.AbsolutePath.TrimEnd('/');
            // Example: if the request URL ends in /Children and the context path is "Children",
            // property Info reduces to "Info", so an Expand entry of "Info" matches.
            if (trimmedUrlPath.EndsWith("/Children") && expand.StartsWith("Children/"))
            {
                expand = expand.Substring("Children/".Length);
            }
            else if (trimmedUrlPath.EndsWith("/Parent") && expand.StartsWith("Parent/"))
            {
                expand = expand.Substring("Parent/".Length);
            }

            foreach (string item in context.Expand)
            {
                string checkPath = item.EndsWith("*") ? item.Substring(0, item.Length - 1) + property : item;
                if (checkPath.StartsWith(expand))
                {
                    return true;
                }
            }

            return false;
        }
    }
}
