using System.Collections.Generic;
using System.Net;
using System.Threading.Tasks;
using System.Web.Http;
using AutoMapper;
using DocumentumConnector.Mappers;
using DocumentumConnector.Util;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter.Connectors;
using MeldaRixApiModels = MeldaRix.Api.Models;

namespace DocumentumConnector.Controllers
{
    /// <summary>
    /// Represents the /Connectors/your-connector/favorites endpoint.
    /// </summary>
    [CustomAuthorize]
    [SetSessionCookie(PerformZuidLookup = true)]
    public class FavoritesController : ApiController
    {
        /// <summary>
        /// Marks an item as favorite.
        /// </summary>
        /// <param name="parentid">parentItemId current browse folder</param>
        /// <param name="favoriteItem">ODATA item</param>
        [AcceptVerbs("POST")]
        [WriteEnabled]
        public async Task<MeldaRixApiModels.Favorite> CreateByUser([FromUri] string parentid, [FromBody] MeldaRixApiModels.Favorite favoriteItem)
        {
            if (string.IsNullOrEmpty(parentid))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Empty parent id");
            }
            // The StreamID names the repository item to favorite; without it nothing can be looked
            // up.
            if (favoriteItem == null || favoriteItem.Item == null || favoriteItem.Item.StreamID == null)
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Null object provided for an item");
            }

            var documentumItem = DocumentumUtility.Get(favoriteItem.Item.StreamID);
            if (documentumItem == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "The item you requested cannot be found.");
            }

            // Only folders can be favorites for this connector.
            if (!DocumentumUtility.IsFolder(documentumItem))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "Only folders can be marked as favorite for connectors.");
            }

            // The client's name is replaced with the name from the repository.
            favoriteItem.Item.FileName = DocumentumUtility.GetName(documentumItem);

            if (string.IsNullOrEmpty(favoriteItem.Item.FileName))
            {
                throw new ODataException(HttpStatusCode.BadRequest, "The Documentum folder name is null or invalid.");
            }

            // Known roots come from the cookie state for the parent; they are used to match the
            // item to a remote reference.
            var knownRootIdsCookieValue = DocumentumUtility.SetCookiesForV1Call(parentid, documentumItem, Request);
            var remoteReference = GetRemoteReference(documentumItem, knownRootIdsCookieValue);

            if (remoteReference == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "Unable to find parent for the given item.");
            }
          
            var meldaRixClient = await ShareUtility.GetMeldaRixClientAsync(false, parentid);
            var mapper = SFClientModelMapper.GetMapper();
            // Maps to the client model, stores the favorite with connector tag "documentum", then
            // maps back for the response.
            var sfFavorite =  await FavoritesUtil.MarkItemAsFavorite(meldaRixClient, parentid, mapper.Map<MeldaRix.Api.Client.Models.Favorite>(favoriteItem), remoteReference, "documentum");

            return mapper.Map<Favorite>(sfFavorite);
        }

        /// <summary>
        /// Gets remote reference from DFS for this connector (from the parent id of the folder).
        /// </summary>
        /// <param name="documentumItem">The documentum object we are trying to mark as favorite.</param>
        /// <param name="knownRoots">Dictionary of known roots</param>
        /// <returns>The remote reference associated with the parent id given.</returns>
        private RemoteReference GetRemoteReference(object documentumItem, Dictionary<string, RemoteReference> knownRoots)
        {
            RemoteReference remoteReference = null;
            var documentumItemUri = DocumentumUtility.GetItemUri(documentumItem);

            if (documentumItemUri == null)
            {
                throw new ODataException(HttpStatusCode.NotFound, "Unable to find URI for the given item.");
            }

            // Roots are matched by scheme, host and port; a server root matches any item on it.
            var documentumItemAuthority = documentumItemUri.GetLeftPart(System.UriPartial.Authority);
            // A root naming a repository, cabinet or folder matches only if it is the item itself
            // or lies above it.
            var ancestorNames = new HashSet<string>(System.StringComparer.OrdinalIgnoreCase);
            for (var ancestor = documentumItem; ancestor != null; ancestor = DocumentumUtility.GetParent(ancestor))
            {
                ancestorNames.Add(DocumentumUtility.GetNameFromId(DocumentumUtility.GetId(ancestor)));
            }

            foreach (var knownRootId in knownRoots.Keys)
            {
                var knownRootName = DocumentumUtility.GetNameFromId(knownRootId);
                // Each known root id must resolve to an absolute URI, or the Uri constructor
                // throws.
                var knownRootUri = new System.Uri(knownRootName);
                var authority = knownRootUri.GetLeftPart(System.UriPartial.Authority);
                if (authority.Equals(documentumItemAuthority) && (DocumentumUtility.RedirectionFromRoot(knownRootName) || ancestorNames.Contains(knownRootName)))
                {
                    remoteReference = knownRoots[knownRootId];
                    break;
                }
            }

            return remoteReference;
        }
    }
}
