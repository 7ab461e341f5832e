/*
 * Declares how network share file system entries become OData models: single items, folders, feeds
 * of children or search results, breadcrumb trails and generic feeds. Most members take the
 * request URI along with optional known roots, parent path, context and navigation property.
 */
using System.Collections.Generic;
using System.IO;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
    public interface INetworkShareSerializer
    {
        Folder CreateFolder(string path, ODataContext context = null);

        /// <summary>
        /// Turns one file or folder into an Item. The event handler calls it with only the entry
        /// and the request URI, leaving every optional argument null.
        /// </summary>
        Item ToOData(FileSystemInfo fileItem, System.Uri requestUri, KnownRootsContainer knownRoots = null, string parentPath = null, ODataContext context = null, string navigationProperty = null, string requestedId = null, ItemInfo parentInfo = null);

        ODataFeed<Item> ToODataFeed(IEnumerable<FileSystemInfo> items, KnownRootsContainer knownRoots, System.Uri requestUri, string parentPath = null, ODataContext context = null, string navigationProperty = null, ItemInfo parentInfo = null);

        ODataContext Navigate(ODataContext context, string navigationProperty, System.Uri requestUri);

        ODataFeed<Item> ToODataSearchFeed(string folderPath, string query, System.Uri requestUri, bool recursive = true, ODataContext context = null, string navigationProperty = null);

        List<Item> GetBreadcrumbs(FileSystemInfo fileItem, KnownRootsContainer knownRoots, string encryptionKey, System.Uri requestUri, string parentPath = null, ODataContext context = null);

        ODataFeed<T> CreateFeed<T>(List<T> data, string entitySet, System.Uri requestUri, ODataContext context = null, string navigationProperty = null, bool applyPagingFilters = true) where T : ODataObject;
    }
}
