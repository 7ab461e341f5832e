using System.Collections.Generic;
using System.Threading.Tasks;
using System.Web.Http;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using SharePointConnector.Util;

namespace SharePointConnector.Controllers
{
	/// <summary>
	/// This controller exposes a GET endpoint that reports
	/// what features and capabilities this connector supports.
	/// </summary>
	public class CapabilitiesController : ApiController
	{
		/// <summary>
		/// The feed is cached in a static field for the life of the process. Its context URL comes
		/// from the first request, and the configuration flags and copy check are read only once. A
		/// change to either takes effect only after a restart.
		/// </summary>
		private static ODataFeed<Capability> feed;

		/// <summary>Get the set of Capabilities supported by this installation of the connector</summary>
		/// <returns>Task object that when finished returns an ODataFeed that should be sent to a user</returns>
		/// <response code="200">Returns set of feed capabilities exposed by this connector</response>
		public async Task<ODataFeed<Capability>> Get()
		{
			return await GetFeed();
		}

		/// <summary>
		///  Get the set of Capabilities supported by this installation of the connector
		/// </summary>
		/// <returns>ODataFeed that indicates the various features that are supported by this connector</returns>
		public static async Task<ODataFeed<Capability>> GetFeed()
		{
			// Later calls return the cached feed and skip the awaited copy check entirely.
			if (feed != null)
				return feed;

			// This needs a live HttpContext. A call outside a request would fail here on the
			// first, uncached call.
			ODataContext context = new ODataContext(System.Web.HttpContext.Current.Request.Url);

			var capabilities = new List<Capability>
					{
                    new Capability(CapabilityName.DownloadMultipleItems),
                    new Capability(CapabilityName.StandardUploadRaw),
                    new Capability(CapabilityName.StandardUploadForms),
                    new Capability(CapabilityName.ThreadedUploadRaw),
                    new Capability(CapabilityName.DownloadSpecificVersion),
                    new Capability(CapabilityName.Move),
                    new Capability(CapabilityName.Rename),
                    new Capability(CapabilityName.ItemProtocolLink)
						{
							ScopedHostsAndProviders = new List<string>() {"self"}
						},
                    new Capability(CapabilityName.UploadWithRequestParams)
					};
			// Security capability is advertised only when a control plane exists, and only for
			// folders.
			if (MeldaRix.Libraries.StorageCenter.OnPremise.HasControlPlane())
			{
				capabilities.Add(new Capability(CapabilityName.Security) { SupportedDataTypes = new List<string>() { "Folder" } });
			}
			if (!Util.Configuration.DisableDirectLink)
                capabilities.Add(new Capability(CapabilityName.ViewInApp));
			// Favorites and copy depend on the same check, so they are advertised together or not
			// at all.
			if (await ShareUtility.CanCopyToSF())
            {
                capabilities.AddRange(new List<Capability>()
                {
                    new Capability(CapabilityName.Favorites),
                    new Capability(CapabilityName.CopyToMeldaRix),
                    new Capability(CapabilityName.FavoritesUrl),
                });
            }

			if (SharePointConnector.Util.Configuration.EnableSharepointSearch)
            {
				capabilities.AddRange(new List<Capability>()
				{
					new Capability(CapabilityName.SearchFiles),
					new Capability(CapabilityName.SearchFolders)
				});
			}

			capabilities.Add(new Capability(CapabilityName.BulkActions));
			// Return feed
			feed = new ODataFeed<Capability>(capabilities, "Capabilities", context);
			return feed;
		}
	}
}
