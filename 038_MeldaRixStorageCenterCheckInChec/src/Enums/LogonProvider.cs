/*
 * Logon provider choices passed to IADAuthentication.GetWindowsIdentity, with fixed numeric
 * values.
 */
namespace MeldaRix.StorageCenter.CheckInCheckOutService.Enums
{
    /// <summary>
    /// http://www.pinvoke.net/default.aspx/advapi32.logonuser
    /// </summary>
    public enum LogonProvider
    {
        Default = 0,
        WinNT35 = 1,
        WinNT40 = 2,
        WinNT50 = 3
    }
}
