/*
 * Base health result with a status level and its text; the protected parameterless constructor
 * lets subclasses set both later.
 */
using MeldaRix.StorageCenter.BusinessLogic.Enums;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels
{
    public class Health
    {
        protected Health() { }
        public Health(HealthStatus status, string statusString)
        {
            Status = status;
            StatusString = statusString;
        }
        
        public HealthStatus Status { get; set; }
        public string StatusString { get; set; }
    }
}
