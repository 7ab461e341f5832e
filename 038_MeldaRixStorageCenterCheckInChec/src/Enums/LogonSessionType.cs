/*
 * Logon types passed to GetWindowsIdentity; the explicit values are not contiguous.
 */
namespace MeldaRix.StorageCenter.CheckInCheckOutService.Enums
{
    public enum LogonSessionType
    {
        Interactive = 2,
        Network = 3, 
        Batch = 4,
        Service = 5,
        NetworkCleartext = 8,
        NewCredentials = 9
    }
}
