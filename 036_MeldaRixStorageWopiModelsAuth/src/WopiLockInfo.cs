namespace MeldaRix.Storage.Wopi.Models
{
    /// <summary>
    /// The locks of one WOPI lock request: Office's lock id (X-WOPI-Lock), the MeldaRix file lock
    /// id and the locking user.
    /// </summary>
    public class WopiLockInfo
    {
        public string OfficeLockId { get; set; }

        public string SfLockId { get; set; }

        public string OwnerId { get; set; }
    }
}
