using System;
using System.Collections.Generic;
using System.Net.Http;
using System.IO;
using System.Web;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web.Http;
using Microsoft.SharePoint.Client;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.SearchWebServiceProxy;
using SharePointConnector.Util;
using Exception = System.Exception;
using Task = System.Threading.Tasks.Task;
using File = Microsoft.SharePoint.Client.File;

namespace SharePointConnector.Controllers
{
	/// <summary>
	/// Users Controller Class
	/// This defines methods that can be queried by the MeldaRix
	/// platform and exposes the results back to the user
	/// </summary>
	[CustomAuthorize]
	[SetSessionCookie(enable: false)]
	public class UsersController : ApiController
	{
		/// <summary>
		/// GetNavigationProperties
		/// </summary>
		/// <returns></returns>
		public static IDictionary<string, string> GetNavigationProperties()
		{
			// Routes the "Favorites" navigation property to the Favorites controller.
			return new Dictionary<string, string>
			{
				{ "Favorites", "Favorites" }
			};
		}
	}
}
