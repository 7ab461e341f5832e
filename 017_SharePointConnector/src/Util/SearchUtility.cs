/*
 * Builds keyword-search XML query packets for SharePoint and turns the returned DataSet rows into
 * a feed of SearchResult items. Each hit gets an encrypted ID and a one-based rank in row order.
 * The ID is built from a site URL and a relative path. GetRelativeUrl splits a full URL into these
 * two parts by probing ClientContext connections at shorter and shorter prefixes. SortResults then
 * reorders the feed with SearchResultComparer. The static fieldList drives both the property list
 * sent in each packet and the column positions read back from result rows.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security;
using System.Security.Principal;
using System.Text;
using System.Web;
using SharePoint = Microsoft.SharePoint.Client;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.Libraries.Security.Cryptography;
using System.Net;
using System.Data;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;

namespace SharePointConnector.Util
{
	public class SearchUtility
	{
		public const string UnauthorizedStatusStr = "401";
        /// <summary>
        /// Upper bound for the Count element of every generated query packet.
        /// </summary>
        public const int maxSearchResults = 1000;

        private static readonly ILogger<SearchUtility> _logger = new SzcLogger<SearchUtility>();
        private static SharePointSerializer ss = SharePointSerializer.GetInstance();
		/// <summary>
		/// The order matters: GetSearchQueryResults reads cells by these positions when a row has
		/// exactly this many columns.
		/// </summary>
		private static string[] fieldList = { "\"rank\"", "\"title\"", "\"sitename\"", "\"path\"", "\"isDocument\"", "\"write\"", "\"author\"", "\"filename\"", "\"size\"" };
		private static string viewFormsStr = "/Forms/DispForm.aspx?ID=";

		/// <summary>
		/// Sorts the feed's list in place and returns the same feed object. A null or empty
		/// property leaves the order unchanged.
		/// </summary>
		public static ODataFeed<SearchResult> SortResults(ODataFeed<SearchResult> results, string property, bool ascending)
		{
			var searchResults = results.Feed;

			if (!String.IsNullOrEmpty(property))
			{
				SearchResultComparer comp = new SearchResultComparer(property, ascending);
				searchResults.Sort(comp);
			}
			return results;
		}

		/// <summary>
		/// The author is split on spaces, so "Ann Lee Smith" gives first name "Ann" and last name
		/// "Lee", and later words are dropped. An empty author splits to one empty string, giving
		/// empty names. Rank is the caller's position, while Score holds the search engine's rank.
		/// The URL uses the current HTTP request host, so this needs an active HttpContext.
		/// </summary>
		private static SearchResult ToSearchResult(Item item, int rank, SearchHit hit)
		{
			var SRresult = new SearchResult();
			string[] dispName = hit.author.Split(' ');
			SRresult.FileName = hit.fileName;
			SRresult.Details = hit.title;
			SRresult.ItemType = (hit.isFile ? "File" : "Folder");
			SRresult.CreationDate = hit.writeDate;
			SRresult.CreatorFirstName = dispName.Length > 0 ? dispName[0] : "";
			SRresult.CreatorLastName = dispName.Length > 1 ? dispName[1] : "";
			SRresult.Size = hit.fileSize;
			SRresult.StreamID = hit.streamID;
			SRresult.Rank = rank;
			SRresult.Score = hit.rank;
			SRresult.url = SearchHit.GetItemUrl(HttpContext.Current.Request.Url.Host, hit.streamID);

			return SRresult;
		}

		/// <summary>
		/// An empty relative URL or "/" counts as root straight away. Otherwise the web is loaded
		/// under impersonation, and a load failure is only logged, keeping the previous answer.
		/// Once ServerRelativeUrl is available it decides the result: trailing slashes are trimmed,
		/// the input is URL-decoded, and case is ignored, so "/sites/a/" matches "/sites/a".
		/// </summary>
		public static bool IsRootSite(string url, string relativeUrl)
		{
			bool isRootSite = false;
			using (SharePoint.ClientContext sourceContext = new SharePoint.ClientContext(url))
			{
				SharePoint.Web sourceWeb = sourceContext.Web;
				sourceContext.Load(sourceWeb);

                isRootSite = (String.IsNullOrEmpty(relativeUrl) || relativeUrl == "/");
                if (!isRootSite && !sourceWeb.IsPropertyAvailable("ServerRelativeUrl"))
                {
                    WindowsImpersonationContext ctx = null;
                    try
                    {
                        ctx = Auth.Impersonate(null);
                        sourceContext.ExecuteQuery();
                    }
                    catch (Exception ex)
                    {
                        _logger.LogCritical(ex, "IsRootSite::Exception in loading ClientContext");
                    }
                    finally
                    {
                        // Impersonation is undone even when ExecuteQuery throws.
                        if (ctx != null)
                            Auth.UnImpersonate(ctx);
                    }
                }

                if (sourceWeb.IsPropertyAvailable("ServerRelativeUrl"))
                {
                    isRootSite = sourceWeb.ServerRelativeUrl.TrimEnd('/').Equals(HttpUtility.UrlDecode(relativeUrl?.TrimEnd('/')), StringComparison.OrdinalIgnoreCase);
                }
            }
			return isRootSite;
		}

		/// <summary>
		/// The plain ID has the form "server?relative?folder", or "?file" for documents. It is
		/// encrypted with the connector key plus the session's IV and S values, then encoded for
		/// use as an identifier.
		/// </summary>
		private static string GetID(string serverUrl, string relativeUrl, ConnectorSession connectorSession, bool isFile = false)
		{
			string url = string.Empty;
			if (!isFile)
			{
				url = serverUrl + "?" + relativeUrl + "?folder";
			}
			else
			{
				url = serverUrl + "?" + relativeUrl + "?file";
			}

			if (url.Length > 0)
			{
				// Encrypt the url
				string encryptionKey = SPOnPremise.GetEncryptionKey();

				url = ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64Extended(url, encryptionKey, connectorSession.IV, connectorSession.S));
			}
			return url;
		}

		/// <summary>
		/// The path is URL-decoded and purged, then refused with 403 if it is not allowed. Each
		/// loop pass cuts the text from the last '/' onward and tries to load a web at what
		/// remains. The first prefix that loads becomes serverUrl, and relativeUrl is the rest of
		/// the original URL after that many characters. If no prefix loads, serverUrl stays the
		/// full absolute URI.
		/// </summary>
		public static void GetRelativeUrl(string url, out string serverUrl, out string relativeUrl)
		{
			url = HttpUtility.UrlDecode(url);
			url = SharePointUtility.PurgeBlackListContentFromPath(url);
			_logger.LogDebug("SearchUtility::GetRelativeUrl Decoded path:" + url);
			if (!SPOnPremise.CheckIfPathAllowed(url))
			{
				throw new ODataException(System.Net.HttpStatusCode.Forbidden, "Path not allowed.");
			}
			Uri fullURL = new Uri(url);
            relativeUrl = string.Empty;
            serverUrl = fullURL.AbsoluteUri;
			bool serverUrlFound = false;
			url = SharePointUtility.AddPathTerminate(url);
			SharePoint.ClientContext sourceContext = null;
            var cachedCred = SharePointUtility.GetCredentialsFromCache();
			while (!serverUrlFound && url.Contains('/'))
			{
				url = url.Substring(0, url.LastIndexOf('/'));
				try
				{
					using (sourceContext = new SharePoint.ClientContext(url))
					{
						// Cached credentials, when present, are reused for every probe.
						if (cachedCred != null)
						{
							sourceContext.Credentials = cachedCred;
						}

						sourceContext.Load(sourceContext.Web);
						sourceContext.ExecuteQuery();
						serverUrlFound = true;
						serverUrl = url;
					}
				}
				catch (Exception ex)
				{
					// Only a ClientRequestException with this HResult moves on to the next shorter
					// prefix. Any other failure ends the walk with a 500 ODataException.
					bool errorControllerCondition = false;
					if (ex is SharePoint.ClientRequestException)
					{
						if ((ex as SharePoint.ClientRequestException).HResult == -2146233088)
						{
							errorControllerCondition = true;
						}
					}
					if (!errorControllerCondition)
					{
						_logger.LogError("SearchUtility:: Exception thrown");
						throw new ODataException(System.Net.HttpStatusCode.InternalServerError, ex.Message);
					}
					else
						continue;
				}
			}
			relativeUrl = fullURL.ToString().Substring(serverUrl.Length);
			_logger.LogDebug("SearchUtility::GetRelativeUrl Decoded path:" + serverUrl +" "+ relativeUrl);
		}

		public static bool IsRootUrl(string url)
		{
			string searchStr = "://";
			int index = url.IndexOf(searchStr);
			// If we found the string, and there is no / afterwards, it is a root url
			bool ret = false;
			if ((index != -1) && (url.IndexOf('/', (index + searchStr.Length)) == -1))
			{
				ret = true;
			}
			else
			{
				throw new Exception("Argument exception : Invalid Url " + url);
			}
			return ret;
		}

		/// <summary>
		/// Produces one element per fieldList entry, such as &lt;Property name="rank"/&gt;, with
		/// quotes taken from the array values.
		/// </summary>
		static string GetPropertyXml()
		{
			string properties = "<Properties>";
			for (int i = 0; i < fieldList.Length; i++)
			{
				properties += "<Property name=";
				properties += fieldList[i];
				properties += "/>";
			}
			properties += "</Properties>";

			return properties;
		}

		/// <summary>
		/// Site scoping is appended before escaping, so its quotes are escaped along with the user
		/// text.
		/// </summary>
		public static string GetSearchQueryXMLString(string query, string siteUrl, int maxResults = 50, int skip = 0)
		{
			StringBuilder queryPacket = new StringBuilder("<QueryPacket xmlns='urn:Microsoft.Search.Query'><Query><SupportedFormats><Format revision='1'> urn:Microsoft.Search.Response.Document:Document</Format></SupportedFormats><Context><QueryText language='en-US' type='STRING'>");

			if (!String.IsNullOrEmpty(siteUrl))
			{
				query = query + " site:\"" + siteUrl + "\"";
			}
			// Escaping keeps user text from breaking the XML packet; "a<b" becomes "a&lt;b".
			query = SecurityElement.Escape(query);

			int resultCount = 0;
			// Count is maxResults minus skip, floored at 0 and capped at maxSearchResults. For
			// example, maxResults 50 and skip 20 give Count 30 and StartAt 21.
			resultCount = (maxResults > skip) ? (maxResults - skip) : resultCount;
			resultCount = (resultCount >= maxSearchResults) ? (maxSearchResults) : resultCount;
			queryPacket.Append(query);
			queryPacket.Append("</QueryText>");
			queryPacket.Append("</Context>");
			queryPacket.Append("<Range>");
			queryPacket.Append("<StartAt>");
			// StartAt is one-based, hence skip + 1.
			queryPacket.Append(skip + 1);
			queryPacket.Append("</StartAt>");
			queryPacket.Append("<Count>");
			queryPacket.Append(resultCount);
			queryPacket.Append("</Count>");
			queryPacket.Append("</Range>");
			queryPacket.Append(GetPropertyXml());
			queryPacket.Append("</Query></QueryPacket>");

			return queryPacket.ToString();
		}

		/// <summary>
		/// Builds the same packet as the overload above, but from a structured query. The filename:
		/// prefix applies when only names are searched. An isDocument filter is added only when
		/// exactly one item type, "Folder" or "File", is requested. Date bounds compare against the
		/// Write property, and everything is escaped once at the end.
		/// </summary>
		public static string GetSearchQueryXMLString(SearchQuery searchQuery, string siteUrl)
		{
			StringBuilder queryPacket = new StringBuilder("<QueryPacket xmlns='urn:Microsoft.Search.Query'><Query><SupportedFormats><Format revision='1'> urn:Microsoft.Search.Response.Document:Document</Format></SupportedFormats><Context><QueryText language='en-US' type='STRING'>");
			string query = searchQuery.Query.SearchQuery;
			List<string> ItemTypes = searchQuery.Query.ItemTypes?.ToList();
			if (searchQuery.Query.ItemNameOnly)
			{
				query = "filename:" + query;
			}

			if (!String.IsNullOrEmpty(siteUrl))
			{
				query = query + " site:\"" + siteUrl + "\"";
			}

			if (ItemTypes != null && ItemTypes.Count == 1 && ItemTypes.First() == "Folder")
			{
				query = query + " AND " + "isDocument:0";
			}
			else if (ItemTypes != null && ItemTypes.Count == 1 && ItemTypes.First() == "File")
			{
				query = query + " AND " + "isDocument:1";
			}

			if (!String.IsNullOrEmpty(searchQuery.Query.CreateStartDate))
			{
				query = query + " AND " + "Write" + ">=\"" + searchQuery.Query.CreateStartDate + "\"";
			}

			if (!String.IsNullOrEmpty(searchQuery.Query.CreateEndDate))
			{
				query = query + " AND " + "Write" + "<=\"" + searchQuery.Query.CreateEndDate + "\"";
			}
			query = SecurityElement.Escape(query);

			int resultCount = 0;
			// Paging.Count is treated as an end position, as maxResults is in the other overload:
			// Count 100 and Skip 40 request 60 rows.
			resultCount = (searchQuery.Paging.Count > searchQuery.Paging.Skip) ? (searchQuery.Paging.Count - searchQuery.Paging.Skip) : resultCount;
			resultCount = (resultCount >= maxSearchResults) ? (maxSearchResults) : resultCount;
			queryPacket.Append(query);
			queryPacket.Append("</QueryText>");
			queryPacket.Append("</Context>");
			queryPacket.Append("<Range>");
			queryPacket.Append("<StartAt>");
			queryPacket.Append(searchQuery.Paging.Skip + 1);
			queryPacket.Append("</StartAt>");
			queryPacket.Append("<Count>");
			queryPacket.Append(resultCount);
			queryPacket.Append("</Count>");
			queryPacket.Append("</Range>");
			queryPacket.Append(GetPropertyXml());
			queryPacket.Append("</Query></QueryPacket>");
			return queryPacket.ToString();
		}

		/// <summary>
		/// partialResults is recomputed for each table, so the last table's row count against its
		/// TotalRows decides the final value. Rows are read in one of two column layouts, picked by
		/// cell count. Display pages and rows whose path lacks siteUrl are dropped before ranking.
		/// Any exception is logged and rethrown.
		/// </summary>
		public static ODataFeed<SearchResult> GetSearchQueryResults(string parentId, string siteUrl, ODataContext oDataContext, DataSet results, ConnectorSession connectorSession, out bool partialResults)
		{
			var feed = new ODataFeed<SearchResult>();
			feed.Feed = new List<SearchResult>();
			List<SearchHit> hits = new List<SearchHit>();
			partialResults = false;
			try
			{
				foreach (DataTable table in results.Tables)
				{
					DataRowCollection rows = table.Rows;

					partialResults = int.Parse(table.ExtendedProperties["TotalRows"].ToString()) == rows.Count ? false : true;

					foreach (var items in rows)
					{
						var cells = ((DataRow)items).ItemArray;
						decimal rank = 0.00m;
						string title = "";
						string filepath = "";
						string[] writer = null;
						string filename = "";
						DateTime writeDate;
						bool isDocument = false;
						long size = 0;
						// Version Check (SPO managed Metadata)
						if (cells.Length == fieldList.Length)
						{
							// The cell must hold a boxed long for this double cast to succeed. Any
							// other type throws and reaches the catch below.
							rank = (decimal)(long)cells[0];
							title = (string)cells[1];
							// skip "sitename"
							isDocument = (bool)cells[4];
							filepath = (string)cells[3];
														
							writeDate = (DateTime)cells[5];
							if (!(cells[6] is DBNull))
							{
								writer = (string[])cells[6];
							}
							filename = (string)cells[7];
							size = (long)cells[8];
						}
						else
						{
							// In this layout an extra column sits at index 1, shifting later
							// fields by one. The writer column is a semicolon-separated string
							// instead of an array.
							rank = Convert.ToDecimal(cells[0]);
							// skip "workid"
							title = (string)cells[2];
							// skip "sitename"
							isDocument = (bool)cells[5];
							filepath = (string)cells[4];							
							writeDate = (DateTime)cells[6];
							if (!(cells[7] is DBNull))
							{
								writer = ((string)cells[7]).Split(';');
							}
							filename = (string)cells[8];
							size = (long)cells[9];
						}

						// Paths ending in "aspx", such as ".../Pages/home.aspx", or containing the
						// display-form path are skipped as pages, not items.
						if (!(filepath.EndsWith("aspx") || filepath.Contains(viewFormsStr)))
						{
							// Get the relative url
							int siteIndex = filepath.IndexOf(siteUrl, StringComparison.OrdinalIgnoreCase);
							if (siteIndex < 0)
							{
								_logger.LogDebug("SearchUtility::GetSearchQueryResults Site url not found in path:" + filepath);
								continue;
							}
							string relativeUrl = filepath.Remove(siteIndex, siteUrl.Length);
							var hit = new SearchHit(rank, isDocument);
							hit.writeDate = writeDate;
							// Only the first writer is kept as the author.
							hit.author = (writer != null && writer.Length > 0) ? writer[0] : "";
							hit.fileName = filename;
							hit.streamID = GetID(siteUrl, relativeUrl, connectorSession, isDocument);
							hit.fileSize = size;
							hit.title = title;
							hits.Add(hit);
						}
					}
				}

				int i = 0;
				var list = new List<SearchResult>();
				foreach (var hit in hits)
				{
					// The pre-increment makes ranks start at 1 and follow the kept hits in row
					// order.
					SearchResult si = ToSearchResult(null, ++i, hit);
					list.Add(si);
				}
				feed.Feed = list;

			}
			catch (Exception ex)
			{
				_logger.LogCritical(ex,"Processing search results threw an exception");
				throw;
			}
			return feed;
		}
	}
}
