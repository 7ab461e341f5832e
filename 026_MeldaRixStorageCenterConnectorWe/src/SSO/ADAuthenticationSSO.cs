using System;
using System.Runtime.InteropServices;
using System.Security.Principal;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.SSO
{
	/// <summary>
	/// Wraps the Win32 LogonUser call so a domain account can be turned into a WindowsIdentity.
	/// Every failure is logged and reported as null rather than thrown.
	/// </summary>
	public class ADAuthenticationSSO
	{
		///	<summary>
		/// defines the type of logon operation to perform!
		/// maps to Win32 security authentication library!
		///	</summary>
		public enum LogonSessionType
		{
			/// <summary>
			/// This logon type is intended for users who will be interactively using the computer,
			/// such as a user being logged on by a terminal server, remote shell, or similar
			/// process. This logon type has the additional expense of caching logon information
			/// for disconnected operations; therefore, it is inappropriate for some client/server
			/// applications, such as a mail server
			/// </summary>
			Interactive = 2,
			/// <summary>
			/// This logon type is intended for high performance servers to authenticate plaintext
			/// passwords.
			/// The LogonUser function does not cache credentials for this logon type.
			/// </summary>
			Network = 3,
			/// <summary>
			/// This logon type is intended for batch servers, where processes may be executing
			/// on behalf of a user without their direct intervention. This type is also for higher
			/// performance servers that process many plaintext authentication attempts at a time,
			/// such as mail or Web servers.
			/// The LogonUser function does not cache credentials for this logon type.
			/// </summary>
			Batch = 4,
			/// <summary>
			/// Indicates a service-type logon. The account provided must have the service privilege enabled.
			/// </summary>
			Service = 5,
			/// <summary>
			/// This logon type preserves the name and password in the authentication package, which
			/// allows the server to make connections to other network servers while impersonating
			/// the client. A server can accept plaintext credentials from a client, call LogonUser,
			/// verify that the user can access the system across the network, and still communicate
			/// with other servers.
			/// NOTE: Windows NT: This value is not supported.
			/// </summary>
			NetworkCleartext = 8,
			/// <summary>
			/// This logon type allows the caller to clone its current token and specify new credentials
			/// for outbound connections. The new logon session has the same local identifier but uses
			/// different credentials for other network connections.
			/// NOTE: This logon type is supported only by the LOGON32_PROVIDER_WINNT50 logon provider.
			/// NOTE: Windows NT:  This value is not supported.
			/// </summary>
			NewCredentials = 9,
		}

		///	<summary>
		/// defines the logon provider!
		///	</summary>
		public enum LogonProvider
		{
			/// <summary>
			/// use the standard logon provider for the system.
			/// The default security provider is negotiate, unless you pass NULL for the domain name and the user name
			/// is not in UPN format. In this case, the default provider is NTLM.
			/// NOTE: Windows 2000/NT:   The default security provider is NTLM.
			/// </summary>
			Default = 0,
			/// <summary>
			/// These values are passed straight to LogonUser, so they must keep the numbers that
			/// the Win32 API defines.
			/// </summary>
			WinNT35 = 1,
			WinNT40 = 2,
			WinNT50 = 3
		};

		///	<summary>
		/// uses LogonUser to obtain a handle to an access token.
		///	</summary>
		[DllImport("advapi32.dll", SetLastError=true)]
		private static extern bool LogonUser(String principal, String authority, String password,
			LogonSessionType logonType, LogonProvider logonProvider, out IntPtr token);

		/// <summary>
		/// Used only to release the token that LogonUser hands back. The token is owned here and is
		/// never returned.
		/// </summary>
		[DllImport("kernel32.dll", SetLastError=true)]
		private extern static bool CloseHandle(IntPtr handle);

		/// <summary>
		/// Logs a user on with a domain, user name and password. Returns null on any failure, so
		/// callers must check the result instead of catching an exception.
		/// </summary>
		public static WindowsIdentity GetWindowsIdentity(string domain, string username, string password, LogonSessionType logonSessionType, LogonProvider logonProvider)
		{
			// Starts at zero so the finally block can tell whether LogonUser ever produced a token
			// to close.
			IntPtr tokenHandle = IntPtr.Zero;
			try
			{
				// add in the logic to handle an upn-style username
				if(username.Contains("@"))
				{
					domain = null;
				}

				// attempt to obtain the token handle
				if(!LogonUser(username, domain, password, logonSessionType, logonProvider, out tokenHandle))
				{
					// This must be read right after the failed call, before any other interop call
					// can overwrite the thread's last error.
					int errorCode = Marshal.GetLastWin32Error();
					throw new Exception((String.Format("Login Validation failed, returned error code: {0}.", errorCode)));
				}

				// manufacture an identity object to assign to the thread
				return new WindowsIdentity(tokenHandle);
			}
			catch (Exception ex)
			{
				// Everything is logged as a security audit failure, including an exception thrown
				// by the constructor, and none of it reaches the caller.
				MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.Error,
					MeldaRix.Libraries.StorageCenter.LogMessageType.SecurityAuditFailure,
					"ADAuthenticationSSO/GetWindowsIdentity: failed, Exception: " + ex.ToString());
				
				// Null is the only failure signal this method gives.
				return null;
			}
			finally
			{
				// close the returned token handle
				if (tokenHandle != IntPtr.Zero)
					CloseHandle(tokenHandle);
			}
		}


		/// <summary>
		/// Variant that passes one marshalled Unicode string as the principal, with a null domain
		/// and a null password. Failure handling matches the overload above.
		/// </summary>
		public static WindowsIdentity GetWindowsIdentity(IntPtr marshaledCredential, LogonSessionType logonSessionType, LogonProvider logonProvider)
		{
			// Starts at zero so the finally block only closes a token that really exists.
			IntPtr tokenHandle = IntPtr.Zero;
			try
			{
				// attempt to obtain the token handle
				if(!LogonUser(Marshal.PtrToStringUni(marshaledCredential), null, null, logonSessionType, logonProvider, out tokenHandle))
				{
					// This must be read right after the failed call, before any other interop call
					// can overwrite the thread's last error.
					int errorCode = Marshal.GetLastWin32Error();
					throw new Exception((String.Format("Login Validation failed, returned error code: {0}.", errorCode)));
				}

				// manufacture an identity object to assign to the thread
				return new WindowsIdentity(tokenHandle);
			}
			catch (Exception ex)
			{
				// Failures are logged and reported as null, never thrown.
				MeldaRix.Libraries.StorageCenter.LogManager.WriteLog(MeldaRix.Libraries.StorageCenter.LogLevel.Error,
					MeldaRix.Libraries.StorageCenter.LogMessageType.SecurityAuditFailure,
					String.Format("ADAuthenticationSSO/GetWindowsIdentity: failed, Exception: {0}", ex));

				// Null is the only failure signal this method gives.
				return null;
			}
			finally
			{
				// close the returned token handle
				if (tokenHandle != IntPtr.Zero)
					CloseHandle(tokenHandle);
			}
		}

	}
}
