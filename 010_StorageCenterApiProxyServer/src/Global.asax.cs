/*
 * Holds the proxy's startup wiring, a case-insensitive check for an existing child folder name,
 * and the visitor that rewrites API model objects as they pass through the proxy.
 * Application_Start adds the CORS and method-override message handlers before running the Web API
 * and MVC route registration. The visitor is built with a direction flag, a key and an optional
 * lower-case property blacklist. Each Visit overload changes the object in place through
 * ProxyServiceHelpers, encrypting or reversing names, paths, descriptions, links and upload or
 * download addresses. Many model types have empty overloads and pass through untouched.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Security.Principal;
using System.Threading.Tasks;
using System.Web;
using System.Web.Http;
using System.Web.Http.Dispatcher;
using System.Web.Http.ExceptionHandling;
using System.Web.Http.Results;
using System.Web.Mvc;
using System.Web.Routing;
using MeldaRix.Api.Client;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Logging;
using MeldaRix.Api.Client.Transfers.DownloadMethods;
using MeldaRix.Api.Models;
using MeldaRix.Libraries;
using MeldaRix.Libraries.Security;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Api.Web.Common.MessageHandlers;

namespace StorageCenter.Api.Proxy.Server
{
    /// <summary>
    /// Looks up child folder names under a parent item through the service API, acting as the zone
    /// user id that ProxyBackendProcessing returns.
    /// </summary>
    public static class RequestPreprocessor
    {
        // checks whether a folder happens to already exist
        public async static Task<bool> FolderExistsAsync(string parentid, Folder folder)
        {
            bool folderExists = false;
            // A null folder or an empty name skips the service call and reports false.
            if (folder != null && !string.IsNullOrEmpty(folder.Name))
            {
                ODataFeed<Item> result = await GetFolderNamesAsync(await ProxyBackendProcessing.GetZoneUserIdAsync(), parentid);
                // Only the requested name is trimmed before the case-insensitive comparison. A
                // request for " Reports" therefore matches an existing "reports".
                string folderName = folder.Name.Trim();
                // Only the single page returned by GetFolderNamesAsync is searched. A name beyond
                // the first 200 matching children is reported as absent.
                folderExists = result.Feed.Any(f => f.Name.Equals(folderName, StringComparison.OrdinalIgnoreCase));
            }

            return folderExists;
        }

        private async static Task<ODataFeed<Item>> GetFolderNamesAsync(string zuid, string parentid)
        {
            // parentid is inserted verbatim, so "abc" yields the relative URL Items(abc)/Children.
            string url = string.Format("Items({0})/Children", parentid);
            using (var request = new Utility.SfApiRequest<ODataFeed<Item>>(url, HttpMethod.Get, zuid))
            {
                // Keeps children whose Id starts with the fixed prefix, returns only their Name,
                // and caps the result at 200 entries. The request object is disposed after the
                // send completes.
                request.AddParam("$filter", "startswith(Id, 'fo') eq true");
                request.AddParam("$select", "Name");
                request.AddParam("$top", 200.ToString(CultureInfo.InvariantCulture));
                return await request.SendAsync();
            }
        }
    }

    public class WebApiApplication : System.Web.HttpApplication
    {
        /// <summary>
        /// Message handlers are added before Configure, so they wrap every Web API request ahead of
        /// controller routing. CORS is added first, which makes it the outermost handler.
        /// </summary>
        protected void Application_Start()
        {
            AreaRegistration.RegisterAllAreas();
            GlobalConfiguration.Configuration.MessageHandlers.Add(new CorsHandler());	// setup CORS support
            GlobalConfiguration.Configuration.MessageHandlers.Add(new MethodOverrideHandler());	// setup MethodOverride support
            GlobalConfiguration.Configure(WebApiConfig.Register);
            RouteConfig.RegisterRoutes(RouteTable.Routes);
        }
    }

    /// <summary>
    /// Walks API models and encrypts or decrypts their names, paths, descriptions and links, going
    /// towards the service when _toMeldaRix is true and back otherwise.
    /// </summary>
    public class ODataProxyVisitor : ODataObjectVisitor
    {
        /// <summary>
        /// Marker searched for in incoming object URLs. Everything after it is re-rooted at
        /// Context.BaseUri.
        /// </summary>
        public const string apiVersionString = "/v3/";
        /// <summary>
        /// Direction flag passed to every helper call, so one EncryptAES or EncryptUri call serves
        /// both encrypting and reversing.
        /// </summary>
        public bool _toMeldaRix { get; set; }
        public string _encryptionKey { get; set; }
        public string _proxyUrl { get; set; }
        /// <summary>
        /// Compared against lower-cased property keys, so entries must themselves be lower case to
        /// ever match.
        /// </summary>
        public List<string> _propertyBlacklist { get; set; }
        /// <summary>
        /// One signature manager is shared by every visitor instance. It supplies the parameters
        /// used to verify and re-sign download XML.
        /// </summary>
        internal static ISignatureManager SignatureManager { get; } = new SignatureManager();
        public ODataContext Context { get; set; }

        public ODataProxyVisitor(bool toMeldaRix, string encryptionKey, List<string> propertyBlackList = null)
        {
            _toMeldaRix = toMeldaRix;
            _encryptionKey = encryptionKey;
            _propertyBlacklist = propertyBlackList;
        }

        /// <summary>
        /// When Context is set, the object's URL is rebased before EncryptUri. A URL ending in
        /// /v3/Items(x) with BaseUri B becomes B immediately followed by Items(x). The two are
        /// joined with no separator, so BaseUri must end in a slash.
        /// </summary>
        public void Visit(ODataObject o, string path)
        {
            if (Context != null)
            {
                o.Context = Context;
                if (o.url != null)
                {
                    int index = o.url.ToString().IndexOf(apiVersionString);
                    string urlPath = o.url.ToString().Substring(index + apiVersionString.Length);
                    string url = string.Format("{0}{1}", Context.BaseUri, urlPath);
                    o.url = ProxyServiceHelpers.EncryptUri(new Uri(url), _toMeldaRix);
                }
            }

            // Keys are copied to a list first because values are reassigned inside the loop.
            // Enumerating the live dictionary while changing it would throw.
            foreach (string key in new List<string>(o.Properties.Keys))
            {
                if (_propertyBlacklist != null && _propertyBlacklist.Contains(key.ToLower()))
                {
                    // Only blacklisted property values are transformed. All other properties pass
                    // unchanged.
                    o.Properties[key] = ProxyServiceHelpers.EncryptAES(o.Properties[key], _encryptionKey, _toMeldaRix);
                }
            }
        }

        public void Visit(Item o, string path)
        {
            if (o is SymbolicLink)
            {
                // these are handled by the service
                return;
            }

            if (!string.IsNullOrEmpty(o.FileName))
            {
                o.FileName = ProxyServiceHelpers.EncryptAES(o.FileName, _encryptionKey, _toMeldaRix);
            }

            if (!string.IsNullOrEmpty(o.Name))
            {
                o.Name = ProxyServiceHelpers.EncryptAES(o.Name, _encryptionKey, _toMeldaRix);
            }

            if (!string.IsNullOrEmpty(o.Description))
            {
                o.Description = ProxyServiceHelpers.EncryptAES(o.Description, _encryptionKey, _toMeldaRix);
            }

            // The path is rewritten only when the runtime type is exactly Item. Subclasses keep
            // their path as it is.
            if (!string.IsNullOrEmpty(o.Path) && o.GetType() == typeof(Item))
            {
                // path could be crafted to be malicious by creator, so we don't want folder crawling
                // down into their host. We need to recursively encrypt each path element
                if (o.Path.StartsWith("/"))
                {
                    // Empty segments from the leading slash or doubled slashes stay empty. For
                    // example, "/a/b" becomes "/" plus the encrypted "a", "/" and the encrypted
                    // "b", with the slashes kept.
                    string[] pelements = o.Path.Split('/');
                    for (int i = 0; i < pelements.Length; ++i)
                    {
                        string element = pelements[i];
                        if (!string.IsNullOrEmpty(element))
                        {
                            pelements[i] = ProxyServiceHelpers.EncryptAES(element, _encryptionKey, _toMeldaRix);
                        }
                    }

                    o.Path = string.Join("/", pelements);
                }
                else
                {
                    // this is a flat path, just encrypt
                    o.Path = ProxyServiceHelpers.EncryptAES(o.Path, _encryptionKey, _toMeldaRix);
                }
            }
        }

        public void Visit(UploadRequestParams o, string path)
        {
            if (!string.IsNullOrEmpty(o.FileName))
            {
                // The name is URL-encoded first, so "my file.txt" becomes "my+file.txt". That
                // encoded text is what gets encrypted or reversed.
                o.FileName = HttpUtility.UrlEncode(o.FileName);
                o.FileName = ProxyServiceHelpers.EncryptAES(o.FileName, _encryptionKey, _toMeldaRix);
            }

            if (!string.IsNullOrEmpty(o.Title))
            {
                o.Title = ProxyServiceHelpers.EncryptAES(o.Title, _encryptionKey, _toMeldaRix);
            }

            if (!string.IsNullOrEmpty(o.Details))
            {
                o.Details = ProxyServiceHelpers.EncryptAES(o.Details, _encryptionKey, _toMeldaRix);
            }
        }

        public void Visit(UploadSpecification o, string path)
        {
            // Each upload address goes through EncryptUri only when present. Missing addresses
            // stay null.
            if (o.ChunkUri != null)
            {
                o.ChunkUri = ProxyServiceHelpers.EncryptUri(o.ChunkUri, _toMeldaRix);
            }

            if (o.FinishUri != null)
            {
                o.FinishUri = ProxyServiceHelpers.EncryptUri(o.FinishUri, _toMeldaRix);
            }

            if (o.PrepareUri != null)
            {
                o.PrepareUri = ProxyServiceHelpers.EncryptUri(o.PrepareUri, _toMeldaRix);
            }
        }

        /// <summary>
        /// The download XML is parsed with signature verification and each listed name is replaced
        /// in the raw text. The text is then signed again, so the edited XML carries a fresh
        /// signature.
        /// </summary>
        public void Visit(DownloadSpecification o, string path)
        {
            var signatureParameters = SignatureManager.GetAuthenticatedXmlSignatureParameters();

            MeldaRix.Libraries.RemoteStorage.AuthenticatedXml axml = MeldaRix.Libraries.RemoteStorage.AuthenticatedXml.FromXml(o.PrepareXmlInfo, true, signatureParameters, 15, false);
            var itemFlatArray = MeldaRix.Libraries.RemoteStorage.ItemFlatArray.FromXml(axml, false);
            // Edits are made on the original string, not the parsed document, so everything
            // outside the replaced names keeps its exact formatting.
            string replacedXml = o.PrepareXmlInfo;

            // Replaces the sanitized name in the raw XML text only where it forms a whole element
            // text or attribute value, optionally followed by ".zip".
            Func<string, string, string> lambdaEncryptXmlNames = (text, filename) =>
            {
                // The name is sanitized the same way it appears in the XML before matching. The
                // encrypted result is HTML-decoded and then re-encoded, so it ends up escaped
                // exactly once inside the XML text.
                string saneFilename = Utils.SanitizeFilename(filename);
                string encryptedFilename = HttpUtility.HtmlEncode(HttpUtility.HtmlDecode(ProxyServiceHelpers.EncryptAES(saneFilename, _encryptionKey, _toMeldaRix)));

                // The lookbehind requires a >, quote or apostrophe just before the name. The
                // lookahead requires a <, quote or apostrophe just after it, optionally preceded
                // by .zip in any case. For name "report", ">report.ZIP<" matches but ">report2<"
                // does not.
                string pattern = "(?<=[>\"'])" + System.Text.RegularExpressions.Regex.Escape(saneFilename) + "(?=(?i:\\.zip)?[<\"'])";
                return System.Text.RegularExpressions.Regex.Replace(text, pattern, m => encryptedFilename);
            };

            // ZipFileName is not mandatory tag
            System.Xml.XPath.XPathNavigator itemNav = axml.JumpTo("/MeldaRixDownloadInfo/ZipFileName");
            if (itemNav != null && !String.IsNullOrEmpty(itemNav.Value))
            {
                // Strips the .zip extension in any letter case, so "Files.ZIP" gives "Files". The
                // lambda's optional .zip lookahead then still finds the name in the XML.
                string zip_filename = System.Text.RegularExpressions.Regex.Replace(itemNav.Value, ".zip", "", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
                replacedXml = lambdaEncryptXmlNames(replacedXml, zip_filename);
            }

            // Each flat item's name is replaced across the whole text, one pass per item, after
            // any zip name has been handled.
            foreach (var item in itemFlatArray)
            {
                replacedXml = lambdaEncryptXmlNames(replacedXml, item.Name);
            }

            string signedXml = MeldaRix.Libraries.RemoteStorage.AuthenticatedXml.Sign(replacedXml, signatureParameters);
            o.PrepareXmlInfo = signedXml;
        }

        public void Visit(Share o, string path)
        {
            // The share title is replaced with fixed text whatever the direction flag, so the
            // original title never passes through.
            o.Title = "Click here for details.";
        }

        public void Visit(Link o, string path)
        {
            // Outbound (flag true), the whole URI is encrypted, data-escaped and placed after the
            // fixed prefix. Inbound, only URIs carrying that prefix are stripped, unescaped and
            // reversed. Any other URI is rebuilt unchanged.
            if (o.Uri != null)
            {
                string url = o.Uri.ToString();
                string urlPrefix = "http://zk/";
                if (_toMeldaRix)
                {
                    // set the custom zk header
                    url = ProxyServiceHelpers.EncryptAES(url, _encryptionKey, _toMeldaRix);
                    // Escaping keeps characters in the encrypted text, such as / or +, from being
                    // read as URI structure.
                    url = Uri.EscapeDataString(url);
                    url = urlPrefix + url;
                }
                else if (url.StartsWith(urlPrefix))
                {
                    // we got back the zk header from a request, decrypt to normal dl url
                    url = url.Substring(urlPrefix.Length);
                    url = Uri.UnescapeDataString(url);
                    url = ProxyServiceHelpers.EncryptAES(url, _encryptionKey, _toMeldaRix);
                }

                o.Uri = new Uri(url);
            }
        }

        /// <summary>
        /// Types with empty overloads pass through the visitor unchanged in both directions.
        /// </summary>
        public void Visit(ItemInfo o, string path) { }

        public void Visit(Folder o, string path) { }

        public void Visit(MeldaRix.Api.Models.File o, string path) { }

        public void Visit(Note o, string path) { }

        public void Visit(Zone o, string path) { }

        public void Visit(UserSecurity o, string path) { }

        public void Visit(UserPreferences o, string path) { }

        public void Visit(PlanFeatures o, string path) { }

        public void Visit(UserInfo o, string path) { }

        public void Visit(UserConfirmationSettings o, string path) { }

        public void Visit(User o, string path) { }

        /// <summary>
        /// Only outbound links that carry a file name are rewritten. The target zone is read from
        /// the current request's path.
        /// </summary>
        public void Visit(SymbolicLink o, string path)
        {
            if (_toMeldaRix && !String.IsNullOrEmpty(o.FileName))
            {

                Uri reqUri = System.Web.HttpContext.Current.Request.Url;
                string reqPath = reqUri.AbsolutePath;
                // check for /v3/Items(cid)
                int index = reqPath.IndexOf("/Items(c-");
                // The zone is the text between "/Items(c-" and the next ")". For example, a path
                // containing /Items(c-sp)/Children gives "sp".
                string dstSPZone = null;
                if (index > -1)
                {
                    index += "/Items(c-".Length;
                    reqPath = reqPath.Substring(index);
                    int parenIndex = reqPath.IndexOf(")");
                    if (parenIndex > 0)
                    {
                        dstSPZone = reqPath.Substring(0, parenIndex);
                    }
                }
                else
                {
                    // /v3/GroupAccessControl(x)/ConnectorGroups(Y)
                    string pattern = @"ConnectorGroups\(\d+\)";
                    System.Text.RegularExpressions.Match m = System.Text.RegularExpressions.Regex.Match(reqPath, pattern);
                    // Only connector groups 1, 2 and 10 map to a zone. Any other number leaves the
                    // zone null and the link untouched.
                    if (m.Success)
                    {
                        switch (m.Value)
                        {
                            case "ConnectorGroups(1)": dstSPZone = "cifs"; break;
                            case "ConnectorGroups(2)": dstSPZone = "sp"; break;
                            case "ConnectorGroups(10)": dstSPZone = "documentum"; break;
                        }
                    }
                }

                if (!string.IsNullOrEmpty(dstSPZone))
                {
                    // The file name is data-escaped into the query string, and the URL is signed
                    // before the storage center is asked for the matching item id.
                    var dstUriStr = String.Format("{0}/EncryptPath.ashx?provider={1}&path={2}", ProxyServiceHelpers.getStorageCenterUrl(), dstSPZone, Uri.EscapeDataString(o.FileName));
                    dstUriStr = ProxyServiceHelpers.GetSignedUrl(dstUriStr, true);

                    string itemId;
                    using (WebClient wc = new WebClient())
                    {
                        // This synchronous call holds the request thread until the storage center
                        // replies. An empty reply leaves the link and file name as they were.
                        itemId = wc.DownloadString(dstUriStr);
                    }
                    if (!String.IsNullOrEmpty(itemId))
                    {
                        // The link is rebuilt on the inbound request's host, with the zone as the
                        // first path segment and the returned id in Items(). The file name is then
                        // cleared.
                        dstUriStr = string.Format("https://{0}/{1}/v3/Items({2})", reqUri.Host, dstSPZone, itemId);
                        o.Link = new Uri(dstUriStr);
                        o.FileName = null;
                    }
                }
            }
        }

        public void Visit(MeldaRix.Api.Models.StorageCenter o, string path) { }

        public void Visit(SSOAccountProvider o, string path) { }

        public void Visit(SSOInfo o, string path) { }

        public void Visit(SSOInfoEntry o, string path) { }

        public void Visit(ShareAlias o, string path) { }

        public void Visit(Session o, string path) { }

        public void Visit(AdvancedSearchResults o, string path) { }

        public void Visit(SearchResult o, string path) { }

        public void Visit(SearchResults o, string path) { }

        public void Visit(QuerySorting o, string path) { }

        public void Visit(QueryPaging o, string path) { }

        public void Visit(Query o, string path) { }

        public void Visit(Queue o, string path) { }

        public void Visit(ProductDefaults o, string path) { }

        public void Visit(Principal o, string path) { }

        public void Visit(OutlookInformation o, string path) { }

        public void Visit(MobileSecuritySettings o, string path) { }

        public void Visit(Metadata o, string path) { }

        public void Visit(ItemProtocolLink o, string path) { }

        public void Visit(Industry o, string path) { }

        public void Visit(QueueEntry o, string path) { }

        public void Visit(Group o, string path) { }

        public void Visit(GenericConfig o, string path) { }

        public void Visit(FreeTrialAccount o, string path) { }

        public void Visit(FavoriteFolder o, string path) { }

        public void Visit(DeviceLogEntry o, string path) { }

        public void Visit(DeviceWipeReport o, string path) { }

        public void Visit(DeviceUser o, string path) { }

        public void Visit(Device o, string path) { }

        public void Visit(ConnectorGroupAccessControl o, string path) { }

        public void Visit(Contact o, string path) { }

        public void Visit(Capability o, string path) { }

        public void Visit(ConnectorGroup o, string path) { }

        public void Visit(ConnectorGroupZone o, string path) { }

        public void Visit(AsyncOperation o, string path) { }

        public void Visit(AccountUser o, string path) { }

        public void Visit(AccountPreferences o, string path) { }

        public void Visit(Account o, string path) { }

        public void Visit(AccessControlDomains o, string path) { }

        public void Visit(AccessControl o, string path) { }

        public void Visit<T>(ODataFeed<T> o, string path) where T : ODataObject { }

        public void Visit(WebhookSubscription o, string path) { }

        public void Visit(SentNotification o, string path) { }
    }
}
