/*
 * Holds the storage center ID, its capability flags and the zone configuration for one storage
 * center.
 */
namespace MeldaRix.StorageCenter.Web.Configuration.Models
{
    /// <summary>
    /// Settings for storage center written to ZoneConfig.cfg file.
    /// </summary>
    public class StorageCenterConfig
    {
        public string StorageCenterID { get; set; }

        public bool IsMultitenant { get; set; }

        public bool CanStoreItemsInMeldaRix { get; set; }

        public bool CanUseStorageZoneConnector { get; set; }

        public bool CanUseDLP { get; set; }

        public bool EditPassphrase { get; set; }

        /// <summary>
        /// ZoneConfig is created by its initializer in both constructors, so callers can reach
        /// ZoneConfig members without a null check.
        /// </summary>
        public ZoneConfiguration ZoneConfig { get; set; } = new ZoneConfiguration();

        public StorageCenterConfig()
        {
            // default constructor
        }

        /// <summary>
        /// Chains to the default constructor, then sets only the ID.
        /// </summary>
        public StorageCenterConfig(string storageCenterID) : this()
        {
            StorageCenterID = storageCenterID;
        }
    }
}
