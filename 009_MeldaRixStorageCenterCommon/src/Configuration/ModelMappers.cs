/*
 * Converts between the stored options objects and the string-based models. ToV5ApiModel reads
 * WopiServerOptions into FilePreviewsConfig, or reads the network share and CICO options together
 * into CIFSConfig. UpdateFrom writes a FilePreviewsConfig back through the writable options by
 * handing setter calls to TryUpdate.
 */
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
	public static class ModelMappers
	{
		public static FilePreviewsConfig ToV5ApiModel(this WopiServerOptions options)
		{
			// An unset URI maps to null through the ?. operator, and the other preview fields stay
			// null.
			return new()
			{
				wopiUrl = options.ServerUri?.ToString(),
				owaUrl = options.OfficeOnlineServerUri?.ToString()
			};
		}
		
		public static CallResult UpdateFrom(this IWritableOptions<WopiServerOptions> options, FilePreviewsConfig source)
		{
			// Writes only the two URLs; for a URL that Uri.TryCreate rejects, the setter leaves
			// that field as it was.
			return options.TryUpdate(
				x => x.SetServerUri(source.wopiUrl),
				x => x.SetOfficeOnlineServerUri(source.owaUrl));
		}

		/// <summary>
		/// Like UpdateFrom, and also stores the preview provider and the addresses the discovery check approved for
		/// the url (null when it was not validated).
		/// </summary>
		public static CallResult UpdateFrom(this IWritableOptions<WopiServerOptions> options, FilePreviewsConfig source, string[] approvedDiscoveryAddresses)
		{
			return options.TryUpdate(
				x => x.SetServerUri(source.wopiUrl),
				x => x.SetOfficeOnlineServerUri(source.owaUrl),
				x => x.SetPreviewProvider(source.previewProvider),
				x => x.SetApprovedDiscoveryAddresses(approvedDiscoveryAddresses));
		}
		
		public static CIFSConfig ToV5ApiModel(this NetworkShareConnectorOptions nsOptions, CicoServiceOptions cicoOptions)
		{
			// Booleans become lowercase text: true gives "true".
			return new()
			{
				CICOConfigChangeTime = cicoOptions.ConfigurationChangeTimestamp.ToString(),
				CICOforCIFSenabled = cicoOptions.IsEnabled.ToString().ToLower(),
				ServiceAccountUserName = cicoOptions.ServiceAccountUserName,
				ServiceAccountDomain = cicoOptions.ServiceAccountDomain,
				TempData4 = cicoOptions.TempData4,
				ReadEnabled = nsOptions.IsReadEnabled.ToString().ToLower(),
				WriteEnabled = nsOptions.IsWriteEnable.ToString().ToLower(),
				TempData3 = nsOptions.TempData3
			};
		}
	}
}
