/*
 * Holds one folder's cached check-out items keyed by file name, ignoring case, along with the UTC
 * time the entry was built, which CicoList uses to judge staleness.
 */
using System;
using System.Collections.Generic;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.CicoCache
{
    public class CicoParentItem
    {
        public DateTime LastUpdated { get; }

        public Dictionary<string, CicoItem> ChildrenList { get; }

        public CicoParentItem()
        {
            ChildrenList = new Dictionary<string, CicoItem>(StringComparer.InvariantCultureIgnoreCase);
            LastUpdated = DateTime.UtcNow;
        }

        public CicoParentItem(List<CicoItem> cicoItems) : this()
        {
            if (cicoItems == null)
            {
                return;
            }

            foreach (var item in cicoItems)
            {
                if (item != null)
                {
                    // Null items are skipped, but Add throws if two items share a file name
                    // differing only in case, or if a name is null.
                    ChildrenList.Add(item.FileName, item);
                }
            }
        }
    }
}
