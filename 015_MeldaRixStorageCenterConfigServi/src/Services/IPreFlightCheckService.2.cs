using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    /// <summary>
    /// Health checks shown before the zone goes live.
    /// </summary>
    public interface IPreFlightCheckService
    {
        RZProxyServiceTestResult RZProxyServiceTest();

        string GetConfigName(string config);

        /// <summary>
        /// The status codes from the earlier tests are passed in; this call does not test again.
        /// </summary>
        string GetConfigStatus(string config, string meldaRixUrl, string RZGatewayStatusCode, string DLPStatusCode,
            string AVStatusCode, bool owaHealth);

        string GetDetailedInformation(string config, string meldaRixUrl, string RZGatewayStatusDesc,
            string DLPStatusDesc,
            string AVStatusDesc, string OWAStatusCode);

        /// <summary>
        /// Caps how many queue entries are shown.
        /// </summary>
        string GetQueueStats(int maxQueueDisplaySize);

        string GetProxyEmailServiceStats();

        OWATestResult OWATestByLoadingHostingDiscovery(string owaUrl);

        /// <summary>
        /// Icap URI has Limits as
        /// https://learn.microsoft.com/en-us/dotnet/api/system.uri.maxuricharacters?view=net-7.0#system-uri-maxuricharacters
        /// </summary>
        /// <param name="icapFeatureType"></param>
        /// <returns><see cref="Tuple{T1, T2}"/> where Item1 string represents ServerStatus and Item2 string represents whether it is Connected or Not </returns>
        System.Tuple<string, string> IcapServerStatusTest(IcapFeatureType icapFeatureType = IcapFeatureType.DLP);
    }
}
