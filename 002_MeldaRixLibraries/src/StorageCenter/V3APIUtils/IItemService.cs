using System.Net;

namespace MeldaRix.Libraries.StorageCenter.V3APIUtils
{
    /// <summary>
    /// Looks up an item in the v3 API by id. Callers only read the status: OK (the item exists) or NotFound (it is gone).
    /// </summary>
    public interface IItemService
    {
        ItemResponse GetItem(string baseUri, string itemId);
    }

    public class ItemResponse
    {
        public HttpStatusCode HttpStatusCode { get; set; }

        public string Content { get; set; }
    }
}
