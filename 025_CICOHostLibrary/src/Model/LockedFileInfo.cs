/*
 * A required-field data contract for one locked file: its path, the locking user's name and id,
 * and the lock time. The expiry is computed from the lock time, not stored.
 */
using System;
using System.Runtime.Serialization;
using CICOHostLibrary.SystemWrapper;
using log4net;

namespace CICOHostLibrary.Model
{
    [DataContract]
    public class LockedFileInfo
    {
        [DataMember(IsRequired = true)]
        public string FilePath { get; set; }
        [DataMember(IsRequired = true)]
        public string UserName { get; set; }
        [DataMember(IsRequired = true)]
        public DateTime LockedTime { get; set; }

        [DataMember(IsRequired = true)]
        public DateTime ExpirationDate
        {
            // The expiry is always 24 hours after LockedTime. The setter discards any incoming
            // value, so a deserialized expiry never overrides this.
            get { return LockedTime.AddHours(24); }
            set { }
        }
        [DataMember(IsRequired = true)]
        public string UserId { get; set; }

    }

}
