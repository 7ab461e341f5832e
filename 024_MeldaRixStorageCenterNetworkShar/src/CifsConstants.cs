/*
 * Holds the connector type tag and the name of the Cico HTTP client.
 */
using System;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic
{
	public static class CifsConstants
	{
		public const string ConnectorType = "CIFS";
		public const String CicoHttpClientName = "CicoHttpClient";
	}
}
