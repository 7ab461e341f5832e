using MeldaRix.StorageCenter.Connector.Web.Shared.SSO;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using System.Security.Principal;
using System.Web;
using System.Web.Caching;

namespace NetworkShareConnector
{
	/// <summary>
	/// The session cookie attribute that holds all the session specific attributes
	/// </summary>
	public class SessionCookieAttribute : ISessionCookieAttribute
	{
		/// <summary>
		/// User principal
		/// </summary>
		public IPrincipal Principal { get; set; }

		/// <summary>
		/// MeldaRix user id
		/// </summary>
		public string ZoneUserId { get; set; }

		/// <summary>
		/// Whether or not an additional ref was manually added.
		/// </summary>
		public bool DangerousRefAdded { get; set; }

		/// <summary>
		/// Leaves both properties unset until SetSessionCookieAttribute or the setters fill them.
		/// </summary>
		public SessionCookieAttribute()
			{}

		/// <summary>
		/// Overloaded constructor
		/// </summary>
		/// <param name="principal"></param>
		/// <param name="zoneUserId"></param>
		public SessionCookieAttribute(IPrincipal principal, string zoneUserId)
		{
			Principal = principal;
			ZoneUserId = zoneUserId;
		}


		/// <summary>
		/// Overwrites both values together; DangerousRefAdded is left as it was, so the token
		/// reference count is unaffected.
		/// </summary>
		public void SetSessionCookieAttribute(IPrincipal principal, string zoneUserId) 
		{
            Principal = principal;
            ZoneUserId = zoneUserId;
		}
    }
}
