/*
 * Checks a set of Windows credentials by calling the native LogonUser function and wraps the
 * resulting token in a WindowsIdentity. Any failure, whether a rejected logon or an exception, is
 * logged and reported as a null return rather than thrown. The finally block always closes the
 * native token handle once the identity has been built.
 */
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;
using Microsoft.Extensions.Logging;
using MeldaRix.StorageCenter.CheckInCheckOutService.Enums;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Common;

public class ADAuthentication : IADAuthentication
{
    private readonly ILogger<ADAuthentication> _logger;

    [DllImport("advapi32.dll", EntryPoint = "LogonUser", SetLastError = true)]
    private static extern bool LogonUser(string principal, string authority,
        string password, LogonSessionType logonType,
        LogonProvider logonProvider, out IntPtr token);

    [DllImport("kernel32.dll", EntryPoint = "CloseHandle", SetLastError = true)]
    private static extern bool CloseHandle(IntPtr handle);

    public ADAuthentication(ILogger<ADAuthentication> logger) =>
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));

    public WindowsIdentity GetWindowsIdentity(string domain, string username, string password, LogonSessionType logonSessionType, LogonProvider logonProvider)
    {
        var tokenHandle = IntPtr.Zero;
        try
        {
            // A name in user@domain form already carries its domain, and LogonUser expects a null
            // domain argument for that form, so the separate domain is dropped.
            if (username.Contains("@"))
            {
                domain = null;
            }
            var loggedOn = LogonUser(username, domain, password, logonSessionType, logonProvider, out tokenHandle);
            if (!loggedOn)
            {
                // This must be read straight after the failed call. SetLastError = true on the
                // import is what keeps this code available.
                var errorCode = Marshal.GetLastWin32Error();
                throw new Exception($"Login Validation failed, returned error code: {errorCode}.");
            }

            return new WindowsIdentity(tokenHandle);
        }
        catch (Exception exception)
        {
            _logger.LogError(exception, "An error occurred");
            return null;
        }
        finally
        {
            if (tokenHandle != IntPtr.Zero)
            {
                CloseHandle(tokenHandle);
            }
        }
    }
}
