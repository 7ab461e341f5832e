using System;

namespace MeldaRix.StorageCenter.ConfigService.BusinessLogic.Services
{
    /// <summary>
    /// Shared logic for re-connecting to the previously configured share during
    /// admin setup rollback.
    /// </summary>
    internal static class StorageConnectionRollback
    {
        /// <summary>
        /// Re-connects to the previously configured share (network drive).
        /// </summary>
        internal static string ConnectToPreviousStorageLocation(
            string storageLocFromState,
            string storageUserNameFromState,
            string storagePasswordFromState,
            Func<string, string, string, string> connectToShare)
        {
            // Rollback needs both a share path and a user name. If the path is blank or the user
            // name is empty, no earlier share was set, so null is returned and connectToShare is
            // never called.
            if (string.IsNullOrWhiteSpace(storageLocFromState) || String.IsNullOrEmpty(storageUserNameFromState))
            {
                // Nothing to roll back to.
                return null;
            }

            // The stored password is passed as it is, even when it is empty.
            return connectToShare(storageLocFromState, storageUserNameFromState, storagePasswordFromState);
        }
    }
}
