/*
 * Manages the request identity used for file access, along with two cookies. Impersonate switches
 * the thread to the caller's Windows identity, or to a given one, and returns the context that
 * UnImpersonate must receive to switch back. UnImpersonate accepts the null context returned for
 * unauthenticated users and only logs in that case. SetCurrentPrincipalFromSessionCookie restores
 * a principal cached under the cookie's value. SetSfRootCookie and GetSfRoot keep the iospath
 * query value in an HttpOnly cookie scoped to the application path.
 */
using MeldaRix.Libraries.StorageCenter;
using System.Security.Principal;
using System.Threading;
using System.Web;

namespace DocumentumConnector.Util
{
	public	 class Auth
	{
		internal const string CookieName = "DocumentumConnector_AuthId";
		private const string IOS_PATH = "iospath";
		public const string SF_ROOT = "sfroot";

		public static WindowsImpersonationContext Impersonate(IIdentity identity = null)
		{
			string identname_before = WindowsIdentity.GetCurrent().Name;
			LogManager.WriteLog(LogLevel.Info, LogMessageType.Outgoing, string.Format("Identity before impersonation: {0}", identname_before));
			// When no identity is passed, the request user's identity is used. The cast throws if
			// that identity is not a WindowsIdentity.
			WindowsIdentity ide = (WindowsIdentity)(identity ?? HttpContext.Current.User.Identity);
			if (ide.IsAuthenticated)
			{
				WindowsImpersonationContext context = ide.Impersonate();


				return context;
			}
			return null;
		}

		public static string GetSfRoot()
		{
			// The query string takes precedence, and the cookie is read only when iospath is
			// absent or empty. The result is null when neither is set.
			string location = HttpContext.Current.Request.QueryString[IOS_PATH];
			if (string.IsNullOrEmpty(location))
			{
				HttpCookie sessionCookie = HttpContext.Current.Request.Cookies[SF_ROOT];
				if (sessionCookie != null)
				{
					location = sessionCookie.Value;
				}
			}
			return location;
		}

		public static void UnImpersonate(WindowsImpersonationContext context)
		{
			if (context != null)
			{
				context.Undo();
			}
			string identname_after = WindowsIdentity.GetCurrent().Name;
			LogManager.WriteLog1(LogLevel.Info, LogMessageType.Outgoing, string.Format("Identity after unimpersonation: {0}", identname_after));

		}

		public static void SetCurrentPrincipalFromSessionCookie()
		{
			HttpCookie sessionCookie = HttpContext.Current.Request.Cookies[CookieName];
			if (sessionCookie != null)
			{
				string sessionTokenKey = sessionCookie.Value;
				// A key that is no longer in the cache leaves the current principal unchanged.
				if(!string.IsNullOrEmpty(sessionTokenKey) && HttpContext.Current.Cache[sessionTokenKey] != null)
				{
					IPrincipal principal = (IPrincipal)HttpContext.Current.Cache[sessionTokenKey];
					HttpContext.Current.User = principal;
					Thread.CurrentPrincipal = principal;
				}
			}
		}

		internal static void SetSfRootCookie()
		{
			string root = HttpContext.Current.Request.QueryString[IOS_PATH];
			if (!string.IsNullOrEmpty(root))
			{
				HttpCookie cookie = new HttpCookie(SF_ROOT, root);
				cookie.Path = HttpContext.Current.Request.ApplicationPath;
				cookie.HttpOnly = true;
				HttpContext.Current.Response.Cookies.Add(cookie);
			}
		}

	}

}
