/*
 * Pairs a test-request flag with the status of that test.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class ServiceRequestBase
    {
        public bool DoRequest { get; set; }
        /// <summary>
        /// Status has no initializer and stays null until something assigns it.
        /// </summary>
        public ServiceRequestStatus Status { get; set; }
    }
}
