/*
 * Describes one file's lock: its path, the holder's name and id, and when the lock was taken.
 */
using MeldaRix.StorageCenter.CheckInCheckOutService.Models.Constants;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Models;

public class LockedFileInfo
{
    public required string FilePath { get; set; }
    public required string UserName { get; set; }
    public required DateTime LockedTime { get; set; }
    /// <summary>
    /// Computed on each read as 24 hours after LockedTime, so changing LockedTime moves it.
    /// </summary>
    public DateTime ExpirationDate => LockedTime.AddHours(CicoConstants.LOCK_EXPIRATION_DURATION_IN_HOURS);
    public required string UserId { get; set; }
}
