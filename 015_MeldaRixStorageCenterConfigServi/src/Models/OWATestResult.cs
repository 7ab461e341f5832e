/*
 * Outcome of an OWA test: a success flag, a status code and description, and the approved
 * discovery addresses as strings.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class OWATestResult
    {
        public bool Success { get; set; }
        public string OWAStatusCode { get; set; }
        public string OWAStatusDescription { get; set; }

        public string[] ApprovedDiscoveryAddresses { get; set; }
    }
}
