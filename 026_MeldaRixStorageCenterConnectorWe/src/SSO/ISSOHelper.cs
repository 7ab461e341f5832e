/*
 * Declares setting a named cookie for a principal, using the given session cookie attributes.
 */
using System.Security.Principal;

namespace MeldaRix.StorageCenter.Connector.Web.Shared.SSO
{
	public interface ISSOHelper
	{
		void SetCookie(IPrincipal principal, string cookieName, ISessionCookieAttribute sessionCookieAttribute);
	}
}
