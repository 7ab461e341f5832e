/*
 * Data holder for a file lock: who holds it, when it expires, and which path.
 */
using System;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico
{
	public class LockedFileInfo
    {
        public string UserId { get; set; }

        public string UserName { get; set; }

        public DateTime ExpirationDate { get; set; }

        public string FilePath { get; set; }
	}
}
