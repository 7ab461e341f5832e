/*
 * Holds CIFS connector settings as strings; ModelMappers fills all eight from the network share
 * and CICO options, and writes the flags as lowercase "true" or "false".
 */
namespace MeldaRix.StorageCenter.Common.Configuration
{
	public class CIFSConfig
	{
		public string TempData3 { get; set; }
		public string ReadEnabled { get; set; }
		public string WriteEnabled { get; set; }
		public string CICOforCIFSenabled { get; set; }
		public string ServiceAccountDomain { get; set; }
		public string ServiceAccountUserName { get; set; }
		public string TempData4 { get; set; }
		public string CICOConfigChangeTime { get; set; }
	}
}
