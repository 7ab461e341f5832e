/*
 * Status code and description reported by the RZ proxy service test.
 */
namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    public class RZProxyServiceTestResult
    {
        public string RZGatewayStatusCode { get; set; }
        public string RZGatewayStatusDescription { get; set; }
    }
}
