/*
 * Top-level storage center settings: the identifier, feature flags for multitenancy, storing in
 * MeldaRix, the zone connector, DLP and passphrase editing. The zone configuration is created up
 * front, so it is never null after construction.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    public class StorageCenterConfig
    {
        public string? StorageCenterID { get; set; }
        public bool IsMultitenant { get; set; }
        public bool CanStoreItemsInMeldaRix { get; set; }
        public bool CanUseStorageZoneConnector { get; set; }
        public bool CanUseDLP { get; set; }
        public bool EditPassphrase { get; set; }
        public ZoneConfiguration ZoneConfig { get; set; } = new ZoneConfiguration();

        public StorageCenterConfig()
        {
        }

        /// <summary>
        /// Chains to the parameterless constructor, then sets the identifier.
        /// </summary>
        public StorageCenterConfig(string storageCenterID) : this()
        {
            StorageCenterID = storageCenterID;
        }
    }
}
