/*
 * Settings the WOPI service reads: bot zone secret, download-url and signature lifetimes, request
 * expiry, and a domain config builder.
 */
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;

namespace MeldaRix.Storage.Wopi.Configuration
{
    public interface IWopiConfig
    {
		string GetBotZoneSecret();
		int DownloadUrlTTLInMinutes { get; }
		bool SignDownloadUrls { get; }
		IConfig ToDomainConfig(string controlPlane = null);
		int SignatureTTLInMinutes { get; }
		int OfficeOnlineRequestExpiryTimeInMins { get; }
	}
}
