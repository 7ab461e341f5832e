/*
 * Describes a requested file with owner, user id, lock expiry and previous path. Owner falls back
 * to the current Windows account name when none is given.
 */
using System;
using System.Security.Principal;

namespace CICOHostLibrary.Model
{
    public class RequestedFile
    {
        public string FilePath { get; set; }

        public string Owner { get; set; }

        public string SFUserId { get; set; }
        
        public DateTimeOffset LockExpiryTime { get; set; }

        public string OldFilePath { get; set; }
        public RequestedFile(string owner = null)
        {
            Owner = owner ?? WindowsIdentity.GetCurrent().Name;
        }

        /// <summary>
        /// Returns false on a blank path or owner. Otherwise it trims both in place, so a
        /// successful validation also normalizes the object.
        /// </summary>
        public bool Validate()
        {
            if (String.IsNullOrWhiteSpace(FilePath) || String.IsNullOrWhiteSpace(Owner))
            {
                return false;
            }

            FilePath = FilePath.Trim();
            Owner = Owner.Trim();

            return true;
        }
    }
}
