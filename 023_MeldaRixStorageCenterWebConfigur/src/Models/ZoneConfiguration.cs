/*
 * Holds a zone's settings for the configuration form: identity, addresses, allowed and denied
 * paths, pass phrase fields, connector switches and storage settings. The DataType attributes tell
 * views how to render each field, such as a password input or a multi-line box. The booleans
 * default to false when not posted.
 */
using System.ComponentModel.DataAnnotations;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
	public class ZoneConfiguration
	{
		[DataType(DataType.Text)]
		public string? ZoneID { get; set; }

		[DataType(DataType.Text)]
		public string? ZoneName { get; set; }

		[DataType(DataType.Url)]
		public string? PrimaryZoneController { get; set; }

		[DataType(DataType.Text)]
		public string? HostName { get; set; }

		[DataType(DataType.Url)]
		public string? ExternalAddress { get; set; }

		[DataType(DataType.MultilineText)]
		public string? AllowedPaths { get; set; }

		[DataType(DataType.MultilineText)]
		public string? DeniedPaths { get; set; }

		[DataType(DataType.Password)]
		public string? NewPassphrase { get; set; }

		[DataType(DataType.Password)]
		public string? OldPassphrase { get; set; }

		[DataType(DataType.Password)]
		public string? Passphrase { get; set; }

		public bool EnableStorageZonesForMeldaRixData { get; set; }

		public bool IsCIFSConnectorEnabled { get; set; }

		public bool IsSPConnectorEnabled { get; set; }

		public bool IsDLPASTEnabled { get; set; }

		public bool EnableCICOforCIFS { get; set; }

		[DataType(DataType.Text)]
		public string? SelectedZone { get; set; }

		public StorageProviderType SelectedStorageProviderType { get; set; }

		/// <summary>
		/// Nested settings start as new objects, so binding and views can fill their members
		/// without a null check.
		/// </summary>
		public StorageRepositoryConfig StorageRepositoryConfig { get; set; } = new StorageRepositoryConfig();

		public CicoCifsConfig CicoCifsConfig { get; set; } = new CicoCifsConfig();
    }
}
