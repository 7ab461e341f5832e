/*
 * Disk space health that reads free and total space when the object is built. Without a config
 * both values are -1, so FreeGBs and TotalGBs come out slightly below zero.
 */
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.StorageCenter.BusinessLogic.Enums;

namespace MeldaRix.StorageCenter.BusinessLogic.Models.HealthModels
{
    public class SpaceHealth : Health
    {
        public DiskSpaceConfig DiskSpaceConfig { get; set; }
        public long FreeSpace { get; set; }
        public long TotalSpace { get; set; }
        public double FreeGBs => this.FreeSpace / 1.073741824E+09;
        public double TotalGBs => this.TotalSpace / 1.073741824E+09;

        /// <summary>
        /// This constructor uses the protected base constructor, so Status stays 0, which is not a
        /// defined HealthStatus value, until it is assigned.
        /// </summary>
        public SpaceHealth(DiskSpaceConfig diskSpaceConfig)
        {
            this.DiskSpaceConfig = diskSpaceConfig;
            if (this.DiskSpaceConfig != null)
            {
                // Free space is read for the configured path, while total space comes from
                // DiskSpace.TotalSpace, which takes no path argument.
                FreeSpace = DiskSpace.PortableGetFreeSpace(this.DiskSpaceConfig.Path);
                TotalSpace = DiskSpace.TotalSpace;
            }
            else
            {
                FreeSpace = -1;
                TotalSpace = -1;
            }
        }
    }
}
