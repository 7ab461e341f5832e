/*
 * Holds the zone settings as strings, flags included, so nothing checks that they parse;
 * StorageZoneConfig carries this object as ZoneConfig.
 */
namespace MeldaRix.StorageCenter.Common.Configuration
{
	public class StorageCenterConfig
	{
		public string StorageCenterEnabled { get; set; }
		public string TempData2 { get; set; }
		public string StorageLocation { get; set; }      
		public string CIFSEnabled { get; set; }
		public string ZoneID { get; set; }
		public string SPEnabled { get; set; }
		public string MeldaRixUrl { get; set; }
		public string PathSelection { get; set; }
		public string PathSelectionParams { get; set; }
		public string StorageProvider { get; set; }
		public string StorageTempData { get; set; }
		public string StorageUserName { get; set; }
		public string DLPEnabled { get; set; }
		public string ICAPURL { get; set; }
		public string IsMultiTenant { get; set; }
		public string AVEnabled { get; set; }
		public string ICAPAVURL { get; set; }
		public string OnPremPreviewEnabled { get; set; }
		public string OnPremEditingEnabled { get; set; }
		public string HighConcurrencyEnabled { get; set; }
		/// <summary>
		/// DocumentumEnabled and ProxyServiceEnabled start as "false", so they read as disabled
		/// text when unset, while every other property here starts null.
		/// </summary>
		public string DocumentumEnabled { get; set; } = "false";

		public string ProxyServiceEnabled { get; set; } = "false";
	}
}
