/*
 * Serves a fixed list of capabilities as an OData feed for GET requests. Get hands off to GetFeed,
 * which builds an ODataContext from the current request URL and wraps the static Capabilities list
 * under the feed name "Capabilities". The list is built once and shared by every request. Only
 * AllowCrossSite carries extra data: its hosts and providers are scoped to "self".
 */
using System.Collections.Generic;
using System.Web.Http;
using System.Web;
using MeldaRix.Api.Models;

namespace StorageCenter.Api.Proxy.Server.Controllers
{
    public class CapabilitiesController : ApiController
    {
        // GET: Capabilities
        public ODataFeed<Capability> Get()
        {
            return GetFeed();
        }

        private static ODataFeed<Capability> GetFeed()
        {
            // This reads HttpContext.Current, so it only works while a request is being handled,
            // not from a background thread.
            var context = new ODataContext(current: HttpContext.Current.Request.Url);
            return new ODataFeed<Capability>(Capabilities, "Capabilities", context);
        }

        /// <summary>
        /// This is created once when the class is first used. Every request's feed is built from
        /// this same list of Capability instances.
        /// </summary>
        private static readonly List<Capability> Capabilities =
        new List<Capability>
        {
            new Capability(CapabilityName.SendAndShare),
            new Capability(CapabilityName.RecycleBin),
            new Capability(CapabilityName.Favorites),
            new Capability(CapabilityName.DownloadRequests),
            new Capability(CapabilityName.WebEdit),
            new Capability(CapabilityName.Sync),
            new Capability(CapabilityName.ZoneAdmin),
            new Capability(CapabilityName.TrustedDevice),
            new Capability(CapabilityName.MaxUploadSizeinBytes),
            new Capability(CapabilityName.MaxDownloadSizeinBytes),
            new Capability(CapabilityName.MaxUploadSizeinBytesREST),
            new Capability(CapabilityName.MaxDownloadSizeinBytesREST),
            new Capability(CapabilityName.DefaultUploadChunkSizeinBytes),
            new Capability(CapabilityName.DefaultDownloadChunkSizeinBytes),
            new Capability(CapabilityName.DefaultUploadChunkSizeinBytesREST),
            new Capability(CapabilityName.DefaultDownloadChunkSizeinBytesREST),
            new Capability(CapabilityName.UsesV2FolderSecurity),
            new Capability(CapabilityName.DirectMessageAllowed),
            new Capability(CapabilityName.UploadBoxAllowed),
            new Capability(CapabilityName.ProductOrigin),
            new Capability(CapabilityName.FullMinimalJsonLightMetadata),
            new Capability(CapabilityName.DontAllowRecurseForBulkOperations),
            new Capability(CapabilityName.StandardSearch),
            new Capability(CapabilityName.AllowCrossSite) {ScopedHostsAndProviders = new List<string>{"self"}},
            new Capability(CapabilityName.DeviceConfigAllowed)
        };
    }
}
