/*
 * Contract for pre-flight health checks: testing the RZ proxy, ICAP and OWA endpoints, and turning
 * a config key into a display name, a status and detailed text. The status and detail methods take
 * the codes and descriptions from the proxy, ICAP and OWA tests as arguments.
 */
using MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    public interface IPreFlightCheckService
    {
        RZProxyServiceTestResult RZProxyServiceTest();
        string GetConfigName(string config);
        string GetConfigStatus(string config, string meldaRixUrl, string RZGatewayStatusCode, string DLPStatusCode, string AVStatusCode, bool owaHealth);
        string GetDetailedInformation(string config, string meldaRixUrl, string RZGatewayStatusDesc, string DLPStatusDesc, string AVStatusDesc, string OWAStatusCode);
        string GetQueueStats(int maxQueueDisplaySize);
        string GetProxyEmailServiceStats();
        /// <summary>
        /// Defaults to DLP and returns its result as a pair of strings.
        /// </summary>
        System.Tuple<string, string> IcapServerStatusTest(IcapFeatureType icapFeatureType = IcapFeatureType.DLP);
        OWATestResult OWATestByLoadingHostingDiscovery(string owaUrl);
        OWATestResult ValidateDiscoveryForProviderConfig(string owaUrl, string provider);
    }
}
