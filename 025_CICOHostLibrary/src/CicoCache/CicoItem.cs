/*
 * Describes one locked file entry: where the file is, who holds the lock, the lock-info file that
 * records it, and a status with the UTC time it last changed. Equality and hashing use only file
 * name, folder path, lock owner and user id, so Ip, status and times play no part.
 */
using Newtonsoft.Json;
using System;
using System.IO;

namespace CICOHostLibrary.CicoCache
{
    public class CicoItem
    {
        public string? FileName { get; set; }
        public string? Ip { get; set; }

        public string? FilePath { get; set; }

        /// <summary>
        /// Private setters marked for Json.NET let the lock and status times survive serialization,
        /// while other code can change status only through UpdateStatus.
        /// </summary>
        [JsonProperty]
        public DateTime LockedTime { get; private set; } = DateTime.UtcNow;
        public string? LockOwner { get; set; }
        public string GetFullPath { get { return Path.Combine(FilePath ?? string.Empty, FileName ?? string.Empty); } }
        public string? LockInfoFileFullPath { get; set; }
        public string? SFUserId { get; set; }

        [JsonProperty]
        public CicoItemStatus Status { get; private set; }

        [JsonProperty]
        public DateTime StatusUpdateTime { get; private set; } = DateTime.UtcNow;
        /// <summary>
        /// StatusUpdateTime moves only on a real change, so setting the same status again keeps the
        /// earlier time.
        /// </summary>
        public void UpdateStatus(CicoItemStatus cicoItemStatus)
        {
            if (this.Status != cicoItemStatus)
            {
                Status = cicoItemStatus;
                StatusUpdateTime = DateTime.UtcNow;
            }
        }
        public override bool Equals(object? obj)
        {
            if (obj == null) { return false; }

            if (obj is CicoItem item)
            {
                return item.FileName == this.FileName && item.FilePath == this.FilePath && item.LockOwner == this.LockOwner && item.SFUserId == this.SFUserId;
            }
            // A string matches when it equals the combined path by ordinal, case-sensitive
            // comparison: FilePath C:\share with FileName a.docx matches C:\share\a.docx.
            if (obj is string fullPath)
            {
                return fullPath == GetFullPath;
            }
            return false;
        }

        public override int GetHashCode()
        {
            return (FileName?.GetHashCode() ?? 0) + (FilePath?.GetHashCode() ?? 0) + (LockOwner?.GetHashCode() ?? 0) + (SFUserId?.GetHashCode() ?? 0);
        }
    }
   
}
