using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using System;
using System.Threading.Tasks;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Items
{
    /// <summary>
    /// Interface for the Item resource ACCI
    /// </summary>
    public interface IItemService
    {
        /// <summary>
        /// Resolves an item by id, using the known roots to map it to a share location.
        /// </summary>
        Item Get(string id, System.Uri requestUri, KnownRootsContainer knownRoots);

        /// <summary>
        /// The first overload resolves the path alone. The second resolves it relative to parentId.
        /// </summary>
        Item GetByPath(string path, System.Uri requestUri);

        Item GetByPath(string parentId, string path, System.Uri requestUri, KnownRootsContainer knownRoots);

        Item CreateFolder(string parentId, Item item, bool overwrite, Uri requestUri, KnownRootsContainer knownRoots);

        Item GetParent(string parentId, System.Uri requestUri, KnownRootsContainer knownRoots);

        ODataFeed<Item> GetChildren(string parentId, System.Uri requestUri, KnownRootsContainer knownRoots);
        /// <summary>
        /// Recursive controls whether subfolders are searched.
        /// </summary>
        ODataFeed<Item> Search(string parentId, string query, bool recursive, Uri requestUri);

        /// <summary>
        /// Update, Delete and Copy are asynchronous, while the read methods are synchronous.
        /// </summary>
        Task<Item> Update(string id, Item item, System.Uri requestUri, KnownRootsContainer knownRoots);

        Task Delete(string id, Uri requestUri);

        Task<Item> Copy(string parentId, string targetId, System.Uri requestUri, KnownRootsContainer knownRoots);

        /// <summary>
        /// Gets iteminfo about many CRUD operations available for a folder item
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="requestUri"></param>
        /// <param name="knownRoots"></param>
        /// <returns></returns>
        ItemInfo GetInfo(string parentId, System.Uri requestUri, KnownRootsContainer knownRoots);

        /// <summary>
        /// Gets list of Breadcrumb items
        /// </summary>
        /// <param name="parentId"></param>
        /// <param name="path"></param>
        /// <param name="requestUri"></param>
        /// <param name="knownRoots"></param>
        /// <returns></returns>
        ODataFeed<Item> GetBreadcrumbs(string parentId, string path, Uri requestUri, KnownRootsContainer knownRoots);
    }
}
