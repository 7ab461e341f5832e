/*
 * Holds a principal and a zone user id for ISessionCookieAttribute, set by the two-argument
 * constructor or SetSessionCookieAttribute; DangerousRefAdded is a plain settable flag.
 */
using MeldaRix.StorageCenter.Connector.Web.Shared.SSO;
using System.Security.Principal;

namespace SharePointConnector
{
	public class SessionCookieAttribute : ISessionCookieAttribute
	{
		public IPrincipal Principal { get; set; }
		public string ZoneUserId { get; set; }
		public bool DangerousRefAdded { get; set; }


		public SessionCookieAttribute() { }
		public SessionCookieAttribute(IPrincipal principal, string zoneUserId)
		{
			this.Principal = principal;
			this.ZoneUserId = zoneUserId;
		}

		public void SetSessionCookieAttribute(IPrincipal principal, string zoneUserId)
		{
			Principal = principal;
			ZoneUserId = zoneUserId;
		}
	}
}
