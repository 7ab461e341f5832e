/*
 * Supplies navigation properties for shares; GetNavigationProperties builds a fresh dictionary
 * mapping "Send" to "Shares" on every call.
 */
using DocumentumConnector.Util;
using System.Collections.Generic;
using System.Web.Http;

namespace DocumentumConnector.Controllers
{
	[CustomAuthorize]
	[SetSessionCookie]
	public class SharesController : ApiController
	{
		public static IDictionary<string, string> GetNavigationProperties()
		{
			return new Dictionary<string, string>
			{
				{ "Send", "Shares" }
			};
		}
	}
}
