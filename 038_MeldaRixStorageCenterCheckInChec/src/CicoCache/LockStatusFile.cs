/*
 * Serializable record pairing a lock-info file path with a last-modified UTC time.
 */
using System;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache
{
    [Serializable]
    public class LockStatusFile
    {
        public String LockInfoFilePath { get; set; }

        public DateTime LastModifiedUTC { get; set; }

    }
}
