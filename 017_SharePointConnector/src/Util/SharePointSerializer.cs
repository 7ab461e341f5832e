/*
 * Maps SharePoint client objects to API items through one shared instance. ToOData picks the shape
 * by type: a web becomes a non-deletable Folder with no parent, a folder becomes a deletable
 * Folder, and anything else is cast to a file. Parent builds a reference to the containing folder
 * from the path alone, with no server call, and GetBreadcrumbs repeats it upward. Only when the
 * OData context's navigation property is Children does ToOData load direct subfolders and files.
 * Each child is serialized with the navigation cleared, so nesting stops at one level.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using Microsoft.SharePoint.Client;
using SPFile = Microsoft.SharePoint.Client.File;
using SPFolder = Microsoft.SharePoint.Client.Folder;
using User = MeldaRix.Api.Models.User;

namespace SharePointConnector.Util
{
    /// <summary>
    /// Turns SharePoint objects (web, folder, file) into API items: a web and a folder become Folders, a file a File,
    /// with encrypted ids, their parent, their info (what the caller may do) and, for the Children navigation, their children.
    /// </summary>
    public class SharePointSerializer
    {
        /// <summary>
        /// The single instance. The protected constructor leaves other instances to subclasses
        /// only.
        /// </summary>
        private static readonly SharePointSerializer Instance = new SharePointSerializer();

        protected SharePointSerializer()
        {
        }

        public static SharePointSerializer GetInstance()
        {
            return Instance;
        }

        /// <summary>The OData context of the current request (or of <paramref name="current"/>), for a navigation property.</summary>
        public ODataContext Navigate(Uri current, string navigationProperty)
        {
            // With no URI given, the URL of the current HTTP request is used. Outside a request
            // both are null.
            return new ODataContext(current ?? HttpContext.Current?.Request.Url, navigationProperty);
        }

        public ODataFeed<T> CreateFeed<T>(IEnumerable<T> items, string entitySet) where T : ODataObject
        {
            return new ODataFeed<T>(items, entitySet, Navigate(null, null));
        }

        /// <summary>
        /// Returns null for null input. The id defaults to GetId's encrypted id, and StreamID and
        /// url are set from it for every shape. knownRoots only reaches Parent.
        /// </summary>
        public Item ToOData(ClientObject item, KnownRootsContainer knownRoots = null, ODataContext referenceContext = null, string id = null)
        {
            if (item == null)
            {
                return null;
            }
            var context = referenceContext ?? Navigate(null, null);
            id = id ?? SharePointUtility.GetId(item);
            Item result;

            if (item is Web web)
            {
                var folder = new MeldaRix.Api.Models.Folder(id, context)
                {
                    Name = web.Title,
                    FileName = web.Title,
                    Path = web.ServerRelativeUrl,
                    CreationDate = web.Created,
                    ProgenyEditDate = web.LastItemModifiedDate,
                    Info = Info(id, context, folder: true, deletable: false),
                };
                // Children makes one extra query to the server, and only for this navigation.
                if (context.NavigationProperty == "Children")
                {
                    folder.Children = Children((ClientContext)web.Context, web.ServerRelativeUrl, context);
                }
                result = folder;
            }
            else if (item is SPFolder spFolder)
            {
                var folder = new MeldaRix.Api.Models.Folder(id, context)
                {
                    Name = spFolder.Name,
                    FileName = spFolder.Name,
                    Path = spFolder.ServerRelativeUrl,
                    CreationDate = spFolder.TimeCreated,
                    ProgenyEditDate = spFolder.TimeLastModified,
                    Info = Info(id, context, folder: true, deletable: true),
                    Parent = Parent(spFolder.Context.Url, spFolder.ServerRelativeUrl, context, knownRoots, id),
                };
                if (context.NavigationProperty == "Children")
                {
                    folder.Children = Children((ClientContext)spFolder.Context, spFolder.ServerRelativeUrl, context);
                }
                result = folder;
            }
            else
            {
                // Anything that is neither a web nor a folder is cast to a file, so another client
                // object type throws InvalidCastException here.
                var spFile = (SPFile)item;
                var file = new MeldaRix.Api.Models.File(id, context)
                {
                    Name = spFile.Name,
                    FileName = spFile.Name,
                    Path = spFile.ServerRelativeUrl,
                    FileSizeBytes = spFile.Length,
                    CreationDate = spFile.TimeCreated,
                    ProgenyEditDate = spFile.TimeLastModified,
                    Info = Info(id, context, folder: false, deletable: true),
                    Parent = Parent(spFile.Context.Url, spFile.ServerRelativeUrl, context, knownRoots, id),
                };
                // LockedBy stays unset when the file is not checked out or the holder has no
                // e-mail.
                if (spFile.CheckOutType != CheckOutType.None && !string.IsNullOrEmpty(spFile.LockedByUser.Email))
                {
                    file.LockedBy = new User(spFile.LockedByUser.Email, context) { Email = spFile.LockedByUser.Email, FullName = spFile.LockedByUser.Title };
                }
                result = file;
            }
            result.StreamID = id;
            result.url = Url(context, id);
            return result;
        }

        /// <summary>The chain from the web (or the caller's known root) down to the item's parent.</summary>
        public IEnumerable<Item> GetBreadcrumbs(ClientObject item, KnownRootsContainer knownRoots)
        {
            var context = Navigate(null, null);
            var crumbs = new List<Item>();
            string id = SharePointUtility.GetId(item);
            string webUrl = item.Context.Url;
            // A web has no path here, so its breadcrumb list is empty.
            string path = item is SPFolder folder ? folder.ServerRelativeUrl : item is SPFile file ? file.ServerRelativeUrl : null;
            // For a file /Docs/A/b.txt on a root web, the walk adds /Docs/A, then /Docs, then the
            // web, giving [web, Docs, A]. It also stops early at an id the caller holds as a known
            // root.
            while (path != null && !(knownRoots != null && knownRoots.ContainsKey(id)))
            {
                var parent = Parent(webUrl, path, context, null, id);
                // Inserting at the front keeps the list ordered from the top down to the direct
                // parent.
                crumbs.Insert(0, parent);
                // The next test checks the parent's id against the known roots, so a root found
                // partway ends the walk with that root already in the list.
                id = parent.Id;
                path = parent.Path == "/" ? null : parent.Path;
            }
            return crumbs;
        }

        /// <summary>The parent as a reference: the folder above the item, or the web above a top-level folder.</summary>
        private static Item Parent(string webUrl, string serverRelativeUrl, ODataContext context, KnownRootsContainer knownRoots, string itemId)
        {
            // Returns null only when the known root's ItemIdPath is "/". Any other known root
            // still gets its parent.
            if (knownRoots != null && knownRoots.ContainsKey(itemId) && knownRoots[itemId].ItemIdPath == "/")
            {
                // The caller's root has no parent it may browse to.
                return null;
            }
            string path = serverRelativeUrl.TrimEnd('/');
            // Cuts the last segment: /Docs/A/b.txt gives /Docs/A. A top-level /Docs gives an empty
            // string, which stands for the web.
            string parentPath = path.Substring(0, path.LastIndexOf('/'));
            bool isWeb = parentPath.Length == 0;
            // Uses the same plain format as GetId: the web URL alone for the web, otherwise
            // url?path?folder.
            string id = SharePointUtility.EncryptId(isWeb ? webUrl : webUrl + "?" + parentPath + "?folder");
            return new MeldaRix.Api.Models.Folder(id, context)
            {
                Name = isWeb ? string.Empty : parentPath.Substring(parentPath.LastIndexOf('/') + 1),
                Path = isWeb ? "/" : parentPath,
                url = Url(context, id),
            };
        }

        /// <summary>
        /// Loads direct subfolders and files in one query, subfolders first. Each child gets a copy
        /// of the context with no navigation property and no known roots, so children don't load
        /// their own children.
        /// </summary>
        private List<Item> Children(ClientContext ctx, string serverRelativeUrl, ODataContext context)
        {
            var folder = ctx.Web.GetFolderByServerRelativeUrl(serverRelativeUrl);
            ctx.Load(folder.Folders);
            ctx.Load(folder.Files);
            SharePointUtility.Execute(ctx);
            var childContext = new ODataContext(context) { NavigationProperty = null };
            return folder.Folders.Cast<ClientObject>().Concat(folder.Files)
                .Select(child => ToOData(child, null, childContext))
                .ToList();
        }

        /// <summary>
        /// Folders and webs may take new folders, uploads and child deletions, while files may be
        /// downloaded and sent. Everything may be viewed, and nothing may add nodes.
        /// </summary>
        private static ItemInfo Info(string id, ODataContext context, bool folder, bool deletable)
        {
            return new ItemInfo(id, context)
            {
                CanAddFolder = folder,
                CanAddNode = false,
                CanUpload = folder,
                CanDownload = !folder,
                CanSend = !folder,
                CanView = true,
                CanDeleteCurrentItem = deletable,
                CanDeleteChildItems = folder,
            };
        }

        private static Uri Url(ODataContext context, string id)
        {
            // Null when the context has no base URI. Otherwise a base of …/ and id abc give
            // …/Items(abc).
            return string.IsNullOrEmpty(context?.BaseUri) ? null : new Uri(context.BaseUri + "Items(" + id + ")");
        }
    }
}
