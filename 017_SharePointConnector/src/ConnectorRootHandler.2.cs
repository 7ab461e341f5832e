#region
using Microsoft.Extensions.Logging;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.Logging;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using SharePointConnector.Util;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using System.Web;
#endregion

namespace SharePointConnector
{
	/// <summary>
	/// This Handler will loop over the query string paramters and if root is found will add it to the
	/// request properties so the root will be passed along to the method call for any OData methods
	/// allowing for effecient calls to the proxy rather then having to constantly decode the root data
	/// </summary>
	public class ConnectorRootHandler : DelegatingHandler
	{
		private readonly ILogger<ConnectorRootHandler>
			_logger = new SzcLogger<ConnectorRootHandler>();
		protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
		{
			_logger.LogDebug("SendAsync:: Enter");

			// Collect the Encryption Key from Memory once
			var encryptionKey = Util.SPOnPremise.GetEncryptionKey();
			// Every root found below goes into this container and is written back as a cookie
			// after a successful response.
			var knownRootsContainer = new KnownRootsContainer(encryptionKey);

			#region Process QueryStrings

			string root = null, iOSPath = null;

			// Keys are matched without regard to case, and if a name repeats, the last value wins.
			foreach (KeyValuePair<string, string> param in request.GetQueryNameValuePairs())
			{
				if (param.Key.ToLower().Equals("root"))
				{
					root = param.Value;
				}

				if (param.Key.ToLower().Equals("iospath"))
				{
					iOSPath = param.Value;
				}
			}

			#endregion

			#region Process Header

			// A root that fails to decode is ignored rather than failing the request.
			if (root != null)
			{
				try
				{
					var rr = RemoteReference.Decode(root);
					if (rr != null)
					{
						// The query-string root replaces any earlier entry with the same
						// ChildItemId, so the latest reference wins.
						if (knownRootsContainer.ContainsKey(rr.ChildItemId))
						{
							knownRootsContainer[rr.ChildItemId] = rr;
						}
						else
						{
							knownRootsContainer.Add(rr.ChildItemId, rr);
						}
					}
				}
				catch { /* no op */ }
			}

			if (iOSPath != null)
			{
				try
				{
					var rr = RemoteReference.DecodeiOS(request.RequestUri, iOSPath);
					if (rr != null)
					{
						// An iOS path with no link parent takes over the parent of an already
						// known root with the same id.
						if (rr.SymbolicLinkParent == null && knownRootsContainer.ContainsKey(rr.ChildItemId))
						{
							rr.SymbolicLinkParent = knownRootsContainer[rr.ChildItemId].SymbolicLinkParent;

							if (rr.SymbolicLinkParent != null && rr.SymbolicLinkParent.AbsolutePath.TrimEnd('/').Length == 0)
							{
								var symbolicLinkUrl = string.Format("{0}/sf/v3/Items({1})", rr.SymbolicLinkParent.GetLeftPart(UriPartial.Authority), rr.SymbolicLinkId);
								rr.SymbolicLinkParent = new Uri(symbolicLinkUrl);
							}
						}
						knownRootsContainer[rr.ChildItemId] = rr;
					}
				}
				catch { /* no op */ }
			}

			#endregion

			#region Process Cookies

			// Cookies are read after the query string, and a cookie never replaces a root
			// already held under the same id.
			foreach (string key in HttpContext.Current.Request.Cookies.AllKeys)
			{
				// The check on the end skips the bare "sfroot" cookie, because it would give an
				// empty root id.
				if (key.StartsWith("sfroot") && !key.EndsWith("sfroot"))
				{
					try
					{
						var rr = RemoteReference.Decode(HttpContext.Current.Request.Cookies[key].Value);
						if (rr != null)
						{
							var rootId = key.Substring("sfroot".Length);
							if (!knownRootsContainer.ContainsKey(rootId))
							{
								knownRootsContainer[rootId] = rr;
							}
						}
					}
					catch { /* no op */ }
				}
			}

			#endregion

			// For Refered Root access, Add knownRoots collection as a HTTP Context Item
			HttpContext.Current.Items["knownRoots"] = knownRootsContainer;

			//Add knownRoots collection as a property on the HttpRequestMessage
			request.Properties["knownRoots"] = knownRootsContainer;

			string cookieName = "SPConnector_SessionId";
			var connectorSessionCookie = HttpContext.Current.Request.Cookies[cookieName]?.Value;
			_logger.LogDebug("SendAsync:: connectorSessionCookie present=" + (connectorSessionCookie != null));

			// The cookie may be missing; later steps handle a null session, and the session cookie
			// is only written back when this is not null.
			var connectorSession = ConnectorUtils.GetConnectorSession(connectorSessionCookie, encryptionKey);
			_logger.LogDebug(string.Format("{0}:: connectorSession.IV={1} bytes", nameof(SendAsync), connectorSession?.IV?.Length));
			_logger.LogDebug(string.Format("{0}:: connectorSession.S={1} bytes", nameof(SendAsync), connectorSession?.S?.Length));

			// For Refered Root access, Add ConnectorSession as a HTTP Context Item
			HttpContext.Current.Items["connectorSession"] = connectorSession;

			//Add ConnectorSession as a property on the HttpRequestMessage
			request.Properties["connectorSession"] = connectorSession;

			_logger.LogDebug(string.Format("{0}:: Process request: {1}", nameof(SendAsync), request.RequestUri));
			var response = await base.SendAsync(request, cancellationToken);
			_logger.LogDebug("SendAsync:: Post request processing");

			// Cookies are renewed only on success and never on OPTIONS requests, so failed or
			// preflight calls do not refresh them.
			if (response.IsSuccessStatusCode
				&& request.Method != HttpMethod.Options)
			{
				_logger.LogDebug("SendAsync:: Collecting knownRoots cookies");
				List<HttpCookie> knownRootsCookies = new List<HttpCookie>();

				foreach (string key in knownRootsContainer.Keys)
				{
					string cookieKeyName = "sfroot" + key;
					RemoteReference remoteReference = knownRootsContainer[key];

					HttpCookie rootCookie = new HttpCookie(name: cookieKeyName,
						value: remoteReference.Encode(true /* ONLY FOR COOKIES */))
					{
						Path = request.GetRequestContext().VirtualPathRoot,
						Secure = true,
						HttpOnly = true,
						SameSite = SameSiteMode.None,
						Expires = DateTime.Now.AddDays(1)
					};

					knownRootsCookies.Add(rootCookie);
				}

				//Adding Edit Operation cookie if exists in request properties
				if (knownRootsCookies.Count == 0 && request.Properties.ContainsKey("rootCookie"))
					knownRootsCookies.Add((HttpCookie)request.Properties["rootCookie"]);

				if (knownRootsCookies.Count > 0)
				{
					_logger.LogDebug("SendAsync:: Adding knownRoots cookies to response");
					foreach (var cookie in knownRootsCookies)
					{
						// Headers are written by hand so SameSite=None and Secure are sent exactly
						// as given, with the expiry in RFC1123 format.
						HttpContext.Current.Response.Headers.Add("Set-Cookie", $"{ cookie.Name }={ cookie.Value }; expires={ cookie.Expires:R}; path={ cookie.Path }; SameSite=None; Secure; HttpOnly");
					}
				}
				if (connectorSession != null)
				{
					_logger.LogDebug("SendAsync:: Adding connectorSession cookie to response");
					HttpCookie connectorSessionCookie1 = new HttpCookie(name: cookieName)
					{
						Path = request.GetRequestContext().VirtualPathRoot,
						Secure = true,
						HttpOnly = true,
						SameSite = SameSiteMode.None,
						Expires = DateTime.Now.AddDays(1)
					};


					// The session is encrypted again on every successful response, which renews
					// the one-day expiry.
					HttpContext.Current.Response.Headers.Add("Set-Cookie", $"{ connectorSessionCookie1.Name }={ connectorSession.SerializeSession(encryptionKey) }; expires={ connectorSessionCookie1.Expires:R}; path={ connectorSessionCookie1.Path }; SameSite=None; Secure; HttpOnly");
				}
			}

			_logger.LogDebug("SendAsync:: Exit");
			return response;
		}
	}
}
