/*
 * Holds one file's check-out record: file name and folder, owner, user id, machine IP and
 * lock-info file path, plus a status and UTC timestamps that Newtonsoft.Json serializes. Two
 * records are equal when name, folder, owner and user id match, and a record also equals a string
 * holding its combined path.
 */
using Newtonsoft.Json;
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;
using System;
using System.IO;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache
{
    [Serializable]
    public class CicoItem
    {
        public string FileName { get; set; }

        public string Ip { get; set; }

        public string FilePath { get; set; }

        public string LockOwner { get; set; }

        /// <summary>
        /// Derived from the other fields, so it is left out of JSON; FilePath "C:\docs" and
        /// FileName "a.txt" give "C:\docs\a.txt", and Path.Combine throws if either part is null.
        /// </summary>
        [JsonIgnore]
        public string GetFullPath
        {
            get
            {
                return Path.Combine(FilePath, FileName);
            }
        }

        public string LockInfoFileFullPath { get; set; }

        /// <summary>
        /// JsonProperty lets deserialization use the private setter, so a stored LockedTime
        /// replaces the construction-time default.
        /// </summary>
        [JsonProperty]
        public DateTime LockedTime { get; private set; } = DateTime.UtcNow;

        public string SFUserId { get; set; }

        [JsonProperty]
        public CicoItemStatus Status { get; private set; }

        [JsonProperty]
        public DateTime StatusUpdateTime { get; private set; } = DateTime.UtcNow;

        /// <summary>
        /// Only a real change moves StatusUpdateTime; setting the current status again keeps the
        /// old timestamp.
        /// </summary>
        public void UpdateStatus(CicoItemStatus cicoItemStatus)
        {
            if (this.Status != cicoItemStatus)
            {
                this.Status = cicoItemStatus;
                this.StatusUpdateTime = DateTime.UtcNow;
            }
        }

        public override bool Equals(object obj)
        {
            if (obj == null)
            {
                return false;
            }
            CicoItem other = obj as CicoItem;

            if (other != null)
            {
                return other.FileName == this.FileName
                        && other.FilePath == this.FilePath
                        && other.LockOwner == this.LockOwner
                        && other.SFUserId == this.SFUserId;
            }
            else
            {
                // A string argument is compared ordinally, with case, against the combined path.
                string filePath = obj as string;

                return (filePath != null) && (filePath == this.GetFullPath);
            }
        }

        /// <summary>
        /// Sums the same four fields that Equals compares, so records equal by those fields hash
        /// alike whatever the field order.
        /// </summary>
        public override int GetHashCode()
        {
            // A null field counts as 0.
            return (FileName?.GetHashCode() ?? 0)
                    + (FilePath?.GetHashCode() ?? 0)
                    + (LockOwner?.GetHashCode() ?? 0)
                    + (SFUserId?.GetHashCode() ?? 0);
        }
    }
}
