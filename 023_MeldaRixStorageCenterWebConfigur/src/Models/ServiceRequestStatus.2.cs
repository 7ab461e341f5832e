/*
 * Outcome of a service check: a success flag and an optional message.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class ServiceRequestStatus
    {
        public bool IsSuccess { get; set; }

        public string? Message { get; set; }
    }
}
