/*
 * Service check result that also records the name of the service that was checked.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class ICAPRequestStatus : ServiceRequestStatus
    {
        public string? ServiceName { get; set; }
    }
}
