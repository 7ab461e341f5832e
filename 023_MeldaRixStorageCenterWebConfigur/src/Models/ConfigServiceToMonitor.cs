/*
 * Describes one monitored service by name, status code and description. IsAvailable is nullable,
 * so it can be left unset.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class ConfigServiceToMonitor
    {
        public string Name { get; set; }
        public string StatusCode { get; set; }
        public string Description { get; set; }
        public bool? IsAvailable { get; set; }        
    }
}
