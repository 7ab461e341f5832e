namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    /// <summary>
    /// Result of the RZ proxy service test.
    /// </summary>
    public class RZProxyServiceTestResult
    {
        /// <summary>
        /// 0 for HTTP_OK
        /// !0 non zero for error states.  e.g. 403
        /// Error code of RZGateway
        /// SBS_ELASTIC_RELAY_INVALID_PARAM_CODE 0x03845808
        /// SBS_ELASTIC_RELAY_OPEN_FAILURE 0x03845801l
        /// SBS_ELASTIC_RELAY_TIMEOUT_FAILURE 0x03845807l 
        /// </summary>
        public string RZGatewayStatusCode { get; set; }

        /// <summary>
        /// Text that goes with the status code above.
        /// </summary>
        public string RZGatewayStatusDescription { get; set; }
    }
}
