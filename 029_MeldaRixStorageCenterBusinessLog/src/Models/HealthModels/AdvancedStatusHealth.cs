/*
 * Health result that also names the server and carries a dashboard string.
 */
namespace MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels
{
    public class AdvancedStatusHealth : Health
    {
        public string ServerName { get; set; }
        public string DashboardString { get; set; }
    }
}
