namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Models
{
    /// <summary>
    /// Result of loading the Office preview server's hosting discovery.
    /// </summary>
    public class OWATestResult
    {
        /// <summary>
        /// Previously SuccessFlag
        /// </summary>
        public bool Success { get; set; }

        /// <summary>
        /// True for HTTP_OK/SUCCESS
        /// false for !HTTP_OK/FAILURE
        /// Actually can be str_result.  e.g. 403
        /// No Registry Key, Does not exist resturn false
        /// </summary>
        public string OWAStatusCode { get; set; }

        /// <summary>
        /// Previously or_result
        /// </summary>
        public string OWAStatusDescription { get; set; }
    }
}
