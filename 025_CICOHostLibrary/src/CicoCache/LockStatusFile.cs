/*
 * Pairs a lock-info file path with its last modification time in UTC.
 */
using System;

namespace CICOHostLibrary.CicoCache
{
    public class LockStatusFile
    {
        public string? LockInfoFilePath { get; set; }
        public DateTime LastModifiedUTC { get; set; }
    }
}
