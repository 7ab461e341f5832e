/*
 * Holds the connector black list and white list as single strings.
 */
namespace MeldaRix.StorageCenter.Common.Configuration
{
	public class ConnectorsConfig
	{
		public string BlackList { get; set; }
		public string WhiteList { get; set; }
	}
}
