/*
 * Checks a set of Windows credentials with the Win32 LogonUser call and wraps the resulting token
 * in a WindowsIdentity. A failure of any kind is logged and returned as null rather than thrown.
 * The raw token handle is closed on every path once the identity has been built from it.
 */
using log4net;
using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace CICOHostLibrary.Common
{
    public class ADAuthentication : IADAuthentication
    {
        private static readonly ILog log = LogManager.GetLogger(typeof(ADAuthentication));

        #region External APIs
        [DllImport("advapi32.dll", CharSet = CharSet.Ansi, SetLastError = true)]
        private static extern bool LogonUser(string principal, string authority, string password, LogonSessionType logonType, LogonProvider logonProvider, out IntPtr token);

        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool CloseHandle(IntPtr handle);
        #endregion

        public WindowsIdentity? GetWindowsIdentity(string domain, string username, string password, LogonSessionType logonSessionType, LogonProvider logonProvider)
        {
            IntPtr token = IntPtr.Zero;
            try
            {
                // A user name in user@domain form is passed with a null domain, as LogonUser
                // expects for that form.
                if (username.Contains("@"))
                    domain = null;
                if (!LogonUser(username, domain, password, logonSessionType, logonProvider, out token))
                {
                    // Readable here because the import sets SetLastError.
                    int errorCode = Marshal.GetLastWin32Error();
                    throw new Exception($"Login Validation failed, returned error code: {errorCode}.");
                }
                return new WindowsIdentity(token);
            }
            catch (Exception exp)
            {
                log.Error($"Exception: {exp}");
                return null;
            }
            finally
            {
                if (token != IntPtr.Zero)
                    CloseHandle(token);
            }
        }

        #region Constants
        /// <summary>
        /// Values follow the Win32 logon type numbers: Interactive is 2, Network 3, Batch 4,
        /// Service 5, NetworkCleartext 8 and NewCredentials 9.
        /// </summary>
        public enum LogonSessionType
        {
            Interactive = 2,
            Network,
            Batch,
            Service,
            NetworkCleartext = 8,
            NewCredentials
        }

        public enum LogonProvider
        {
            Default,
            WinNT35,
            WinNT40,
            WinNT50
        }
        #endregion
    }

}
