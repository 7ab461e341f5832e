/*
 * Builds and parses the URLs, tokens and identifiers that the WOPI server exchanges with the
 * MeldaRix API and with an Office Online host. Download and bootstrapper URLs start from an https
 * base, and a hash of the whole URL, made with the configured bot zone secret, is appended last as
 * the h parameter. Access tokens come either from a token generator shared by the type (partial
 * tokens carry a fixed prefix) or from the API, whose JSON answer is deserialized. Hosting
 * discovery XML is fetched per host and kept in a static MemoryCache. App URLs are then found in
 * it by XPath, using the app name that GetAppName gives for a lowercased extension.
 */
using log4net;
using Newtonsoft.Json;
using MeldaRix.Api.Client.Models;
using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Exceptions;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Extensions;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;
using System;
using System.Linq;
using System.Runtime.Caching;
using System.Text;
using System.Threading.Tasks;
using System.Xml;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic
{
    public partial class Utils
    {
        private static readonly ILog Log = LogManager.GetLogger(typeof(Utils));

        /// <summary>
        /// The factory gets its own new Config rather than the instance's _config, and the
        /// generator is created once and shared by every Utils instance.
        /// </summary>
        private static readonly IAccessTokenGeneratorFactory _tokenGeneratorFactory = new AccessTokenGeneratorFactory(new Config());
        private static readonly IAccessTokenGenerator _tokenGenerator = _tokenGeneratorFactory.Create();

        public const string DUMMY_PREFIX = "$$$$";
        /// <summary>
        /// A null token counts as not partial; otherwise the prefix may appear anywhere in the
        /// token.
        /// </summary>
        public bool IsPartialAccessToken(string accessToken) => accessToken?.Contains(DUMMY_PREFIX) ?? false;
        /// <summary>
        /// Packs owner, zone and URL with the current UTC time and asks the shared generator for a
        /// partial token marked with DUMMY_PREFIX, the same marker that IsPartialAccessToken looks
        /// for.
        /// </summary>
        public string CreatePartialAccessToken(string ownerId, string zoneId, string meldarixUrl)
        {
            var tokenInfo = new BaseContainerInfo()
            {
                DateTimeRequestMade = DateTime.Now.ToUniversalTime(),
                OwnerId = ownerId,
                MeldaRixUrl = meldarixUrl,
                ZoneId = zoneId,
            };

            return _tokenGenerator.GeneratePartialToken(tokenInfo, DUMMY_PREFIX);
        }

        /// <summary>
        /// Completes the zone id with the configured bot id, requests a token from the API with the
        /// given correlation id, deserializes the JSON reply and returns the access token nested
        /// inside it.
        /// </summary>
        public async Task<string> GetNewAccessTokenFromMeldaRixAsync(string streamId, string zoneId, string meldaRixUrl, string ownerId, string logId, string meldaRixCorrelationId)
        {
            var completeZoneId = GetCompleteZoneId(zoneId);
            var controlPlaneDomain = GetMeldaRixDomain(meldaRixUrl).TrimEnd('\\', '/');

            var response = await new ApiHelper(_config) { CorrelationId = meldaRixCorrelationId }.GetNewAccessTokenAsync(streamId,
                                                                                    meldaRixUrl,
                                                                                    completeZoneId,
                                                                                    streamId,
                                                                                    ownerId,
                                                                                    logId);

            var bootstrapOperationResult = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(response);

            Log.Debug("Access token retrieved from GetNewAccessTokenFromMeldaRix.");
            return bootstrapOperationResult.BootStrapAccessTokenInfo.AccessTokenInfo.AccessToken;
        }

        /// <summary>
        /// Returns the text after the last '.', for example "com" for "a.b.com". With no dot,
        /// LastIndexOf gives -1, so the whole string is returned.
        /// </summary>
        public string GetMeldaRixDomain(string meldaRixControlPlane)
        {
            return meldaRixControlPlane.Substring(meldaRixControlPlane.LastIndexOf(".") + 1);
        }

        public string ValidateUrl(string url)
        {
            if (!url.StartsWith("https://"))
            {
                url = "https://" + url;
            }
            return url;
        }

        public string GetUtf8EncodedString(string streamId, string logId, string inputString)
        {
            byte[] utfBytes = System.Text.Encoding.UTF8.GetBytes(inputString);
            var utf7String = System.Text.Encoding.UTF7.GetString(utfBytes);
            return utf7String;
        }

        public string CreateMeldaRixApiUrl(string meldaRixUrl)
        {
            meldaRixUrl = ValidateUrl(meldaRixUrl);

            // Trailing slashes and backslashes are trimmed so the appended "/sf/v3" path does not
            // form a double separator.
            meldaRixUrl = meldaRixUrl.TrimEnd('\\', '/');
            return meldaRixUrl + "/sf/v3";
        }

        /// <summary>
        /// The exp parameter is the Unix time of now plus the configured download TTL. When signing
        /// is on, the URL omits zuid and is signed as a GET with a JWT for the user. Otherwise zuid
        /// carries the user id in plain form. In both cases the zone id is completed with the given
        /// botId, or with the configured one when botId is null.
        /// </summary>
        public string CreateMeldaRixDownloadApiUrl(string id, string meldaRixUrl, string zoneId, string userId, string botId, string meldaRixCorrelationId)
        {
            meldaRixUrl = ValidateUrl(meldaRixUrl);

            string botSecret = _config.BotZoneSecret;

            string url;
            string hashValue;
            string exp = DateTimeExtensions.ToUnixTime(DateTime.Now.AddMinutes(_config.DownloadUrlTTLInMinutes)).ToString();
            if (_config.SignDownloadUrls)
            {
                var jwtHelper = new JwtUrlSignatureHelper(botSecret);
                jwtHelper.SignatureTTLInMinutes = _config.SignatureTTLInMinutes;

                url = $"{meldaRixUrl}/sf/v3/Items({id})/Download?zoneid={GetCompleteZoneId(zoneId, botId)}&exp={exp}&cid={meldaRixCorrelationId}";
                url = jwtHelper.SignUrlWithJwt("GET", new Uri(url), userId, "").ToString();
            }
            else
            {
                url = $"{meldaRixUrl}/sf/v3/Items({id})/Download?zoneid={GetCompleteZoneId(zoneId, botId)}&zuid={userId}&exp={exp}&cid={meldaRixCorrelationId}";
            }
            // The hash is computed over the finished URL, signature included, so h must be
            // appended last; any parameter added after it would not be covered.
            hashValue = new ApiHelper(_config) { CorrelationId = meldaRixCorrelationId}.HashZoneAuth(url, botSecret);
            return url + "&h=" + Uri.EscapeDataString(hashValue);
        }


        /// <summary>
        /// Convenience form for requests without a share, passing an empty share id.
        /// </summary>
        public string CreateMeldaRixWopiBootStrapperApiUrl(string meldaRixUrl, string zoneId, string userId, string streamId, string logId, string parentStreamId, string meldaRixCorrelationId)
        {
            return CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl,
                                                        new CreateBootstrapperUrlRequest(zoneId: zoneId,
                                                                                         userId: userId,
                                                                                         streamId: streamId,
                                                                                         shareId: string.Empty,
                                                                                         logId: logId,
                                                                                         parentStreamId: parentStreamId,
                                                                                         meldaRixCorrelationId: meldaRixCorrelationId));
        }

        /// <summary>
        /// Unlike the download URL, the zone id is used as given, without bot id completion.
        /// </summary>
        public string CreateMeldaRixWopiBootStrapperApiUrl(string meldaRixUrl, CreateBootstrapperUrlRequest request)
        {
            string meldarixPostFile = $"{ValidateUrl(meldaRixUrl)}/sf/v3/WopiEcosystem/wopibootstrapper?zoneid={request.ZoneId}&zuid={request.UserId}&shareid={request.ShareId}";
            var hashValue = new ApiHelper(_config){CorrelationId = request.MeldaRixCorrelationId}.HashZoneAuth(meldarixPostFile, _config.BotZoneSecret);

            // An empty hash makes the method log the error and return an empty string rather than
            // an unsigned URL, so callers must check for empty. The stream, log and parent stream
            // ids are used only in that log line.
            if (string.IsNullOrWhiteSpace(hashValue))
            {
                Log.Error(
                    $"Hash calculation unsuccessful. streamId: {request.StreamId}, meldaRixUrl: {meldarixPostFile}, Hash: {hashValue}, logId: {request.LogId}, parentStreamId: {request.ParentStreamId}");
                return string.Empty;
            }
            return meldarixPostFile + "&h=" + Uri.EscapeDataString(hashValue);
        }

        /// <summary>
        /// Never returns null: an empty or whitespace name, or the share user name in any letter
        /// case, means a share request.
        /// </summary>
        public bool? IsShareRequest(string userName) => string.IsNullOrWhiteSpace(userName) || userName.Equals("MeldaRix Share User", StringComparison.OrdinalIgnoreCase);
        /// <summary>
        /// The type of an id is read from a two-letter prefix in any case: "fi" for file, "fo" for
        /// folder, "st" for stream. Null or empty ids give false.
        /// </summary>
        public static bool IsFile(string itemId) => !string.IsNullOrEmpty(itemId) && itemId.StartsWith("fi", StringComparison.OrdinalIgnoreCase);
        public static bool IsFolder(string itemId) => !string.IsNullOrEmpty(itemId) && itemId.StartsWith("fo", StringComparison.OrdinalIgnoreCase);
        public static bool IsStreamID(string itemId) => !string.IsNullOrEmpty(itemId) && itemId.StartsWith("st", StringComparison.OrdinalIgnoreCase);


        /// <summary>
        /// Runs after an entry leaves the cache for any reason, expiry included, and reloads the
        /// same host key. Because the entry is already gone, LoadHostingDiscovery fetches it again.
        /// </summary>
        private static readonly CacheEntryRemovedCallback WopiDiscoveryXmlRemoved = (CacheEntryRemovedArguments arguments) =>
        {
            LoadHostingDiscovery(arguments.CacheItem.Key);
        };
        /// <summary>
        /// Static and keyed by the Office Online base URL, so all instances and threads share one
        /// discovery document per host.
        /// </summary>
        public static MemoryCache HostingDiscoveryCache = new MemoryCache("OfficeOnlineDiscoveryCache");

        /// <summary>
        /// Does nothing if the host is already cached. Otherwise it downloads the host's discovery
        /// XML, logs and rethrows any load failure without caching anything, and stores the
        /// document for one day.
        /// </summary>
        public static void LoadHostingDiscovery(string officeOnlineUrl)
        {
            if (HostingDiscoveryCache.Contains(officeOnlineUrl))
            {
                return;
            }

            var xmlDocument = new XmlDocument();

            string discoveryPageUrl = officeOnlineUrl + "/hosting/discovery";

            try
            {
                xmlDocument.Load(discoveryPageUrl);
            }
            catch (Exception e)
            {
                Log.Error("Expcetion in LoadHostingDiscovery(). discoveryPageUrl: " + discoveryPageUrl + "  \nDetails: " + e.ToString());
                throw;
            }

            // Add the xml page to in memory cache with expiry policy of 24 hours.
            // Callback for page removal will cause it to load again and re-add; so effectively it will
            // re-add in memory cache every 24 hours.
            DateTimeOffset cacheExpirationTime = DateTimeOffset.Now;
            cacheExpirationTime = cacheExpirationTime.AddDays(1);

            // MemoryCache.Add does not overwrite: if another thread stored the key in the
            // meantime, the existing entry is kept.
            HostingDiscoveryCache.Add(officeOnlineUrl, xmlDocument, new CacheItemPolicy()
            {
                AbsoluteExpiration = cacheExpirationTime,
                RemovedCallback = WopiDiscoveryXmlRemoved
            });
            Log.Debug($"Hosting xml page added to in-memory cache with expiration time {cacheExpirationTime}");
        }

        // Example of usage -- string urlsrc = GetCompleteWopiAppUrl("http://onedrive.wopi.live", "Word", "docx");
        // The discovery page has url with <> in it, which is a partial url. GetCompleteWopiAppUrl() returns a complete url.
        public static string GetCompleteWopiAppUrl(string wopiAppUrl, string appName, string fileExtension)
        {
            // Only one leading dot is removed, so ".docx" and "docx" both match the ext attribute.
            if (fileExtension.StartsWith("."))
            {
                fileExtension = fileExtension.Substring(1);
            }

            // The values are placed inside single-quoted XPath literals, so an apostrophe would
            // end the literal early and change the query. A null app name passes this check.
            if ((appName?.Contains("'") ?? false) || fileExtension.Contains("'"))
            {
                Log.Error($"Rejected unsafe app name or file extension. WopiAppUrl: {wopiAppUrl}, appName: {appName}, fileExtension: {fileExtension}");
                return null;
            }

            // Looks for the view action for the extension under the app's external-https net zone.
            string xPathExpression = "//wopi-discovery/net-zone[@name='external-https']/app[@name='" + appName + "']/action[@name='view' and @ext='" + fileExtension + "']";

            XmlNode node = GetXmlNodeFromDiscoveryPage(wopiAppUrl, xPathExpression);

            if (node == null)
            {
                Log.Error($"Can't get complete WopiAppUrl from discovery doc. WopiAppUrl: {wopiAppUrl}, xPathExpression: {xPathExpression}");
                return null;
            }

            string uriSrc = node.Attributes["urlsrc"].Value;

            // urlsrc ends with placeholder options in angle brackets; everything from the first
            // '<' on is cut. For example, "abc?<ui=x&>" becomes "abc?".
            return uriSrc.Substring(0, uriSrc.IndexOf('<'));
        }

        /// <summary>
        /// Returns null for an empty document, for no match and for an XPath error, so callers
        /// cannot tell these cases apart.
        /// </summary>
        public static XmlNode GetXmlNodeFromDiscoveryPage(string wopiAppUrl, string xPathExpression)
        {
            XmlDocument wopiServerCentralDiscoveryPageDoc = GetHostingDiscoveryXMLDoc(wopiAppUrl);

            if (!wopiServerCentralDiscoveryPageDoc.HasChildNodes) return null;
            try
            {
                return wopiServerCentralDiscoveryPageDoc.SelectSingleNode(xPathExpression);
            }
            catch (Exception exception)
            {
                Log.Error($"Error in GetXmlNodeFromDiscoveryPage. WopiAppUrl: {wopiAppUrl}, xPathExpression: {xPathExpression} \nException: {exception.ToString()}");
                return null;
            }
        }

        /// <summary>
        /// Loads the discovery document for the host on a cache miss, then reads it back from the
        /// cache.
        /// </summary>
        public static XmlDocument GetHostingDiscoveryXMLDoc(string wopiAppUrl)
        {
            if (!HostingDiscoveryCache.Contains(wopiAppUrl))
            {
                Log.Debug("Discovery xml page not found in in-memory cache. Making network call and loading it again.");
                LoadHostingDiscovery(wopiAppUrl);
            }
            return (XmlDocument)HostingDiscoveryCache.Get(wopiAppUrl);
        }

        /// <summary>
        /// Matching is exact and case-sensitive and needs the leading dot, so it fits the
        /// lowercased output of GetFileExtension: ".DOCX" gives an empty string, while ".docx"
        /// gives "Word". An unknown extension also gives an empty string.
        /// </summary>
        public static string GetAppName(string extension)
        {
            string ext = extension;
            string appName;

            switch (ext)
            {
                case ".doc":
                case ".docm":
                case ".docx":
                case ".dot":
                case ".dotm":
                case ".dotx":
                case ".odt":
                    appName = "Word";
                    break;
                case ".ods":
                case ".xls":
                case ".xlsb":
                case ".xlsm":
                case ".xlsx":
                    appName = "Excel";
                    break;
                case ".one":
                case ".onetoc2":
                    appName = "OneNote";
                    break;
                case ".odp":
                case ".pot":
                case ".potm":
                case ".potx":
                case ".pps":
                case ".ppsm":
                case ".ppsx":
                case ".ppt":
                case ".pptm":
                case ".pptx":
                    appName = "PowerPoint";
                    break;
                case ".pdf":
                    appName = "WordPdf";
                    break;
                case ".vsd":
                case ".vsdm":
                case ".vsdx":
                    appName = "Visio";
                    break;
                case ".wopitest":
                    appName = "WopiTest";
                    break;
                default:
                    appName = string.Empty;
                    break;
            }
            return appName;
        }

        /// <summary>
        /// Lowercases the whole name before taking the extension, dot included, so "Report.DOCX"
        /// gives ".docx". Null, empty or extensionless names give an empty string.
        /// </summary>
        public static string GetFileExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }
            return System.IO.Path.GetExtension(fileName.ToLower());
        }

        /// <summary>
        /// A null or empty URL gives an empty string, and an empty key returns the URL unchanged.
        /// The URL must be absolute for Uri to parse it. Every value of the key is dropped, and the
        /// remaining parameters are written back URL-encoded. For example, removing a from
        /// "?a=1&amp;b=2" leaves "?b=2".
        /// </summary>
        public static string RemoveQueryString(string url, string key)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
            {
                return url ?? string.Empty;
            }

            var uri = new Uri(url);
            var parsedQueryString = System.Web.HttpUtility.ParseQueryString(uri.Query);
            parsedQueryString.Remove(key);

            // When we remove path query params, checking if there are any query params left. If there are none,
            // then we should not append the "?" to them.
            var baseUri = uri.GetLeftPart(System.UriPartial.Path);

            // The fragment is dropped as well, since GetLeftPart keeps only scheme, host and path.
            if (parsedQueryString.Count > 0)
            {
                return string.Format("{0}?{1}", baseUri, parsedQueryString);
            }
            else
            {
                return baseUri;
            }
        }

        /// <summary>
        /// Empty parts are discarded before counting, so "z1*u1" gives (true, "z1", "u1"), while
        /// "z1*" (one part) and "a*b*c" (three parts) give (false, null, null).
        /// </summary>
        public (bool isShareRequest, string zoneId, string zuserId) ExtractUserInfo(string userInfo)
        {
            if (string.IsNullOrEmpty(userInfo))
            {
                return (false, null, null);
            }

            var userInfoParts = userInfo.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
            if (userInfoParts.Length != 2)
            {
                // This is not a share request
                return (false, null, null);
            }

            return (true, userInfoParts[0], userInfoParts[1]);
        }

        #region wopi File Methods

        /// <summary>
        /// For a share request, the action must equal the enum name, so "view" or "VIEW" matches; a
        /// non-share request is never a share view.
        /// </summary>
        public bool IsShareViewRequest(bool isShareRequest, string wopiAction)
        {
            if (isShareRequest)
            {
                return FileAction.View.ToString().Equals(wopiAction, StringComparison.CurrentCultureIgnoreCase);
            }
            return false;
        }
        public bool IsShareEditRequest(bool isShareRequest, string wopiAction)
        {
            if (isShareRequest)
            {
                return FileAction.Edit.ToString().Equals(wopiAction, StringComparison.CurrentCultureIgnoreCase);
            }
            return false;
        }

        /// <summary>
        /// For share requests, detected from the user name, the UserId field holds the share id;
        /// otherwise there is no share and an empty string is returned.
        /// </summary>
        public string GetShareIdFromBaseFileInfoIfExists(BaseFileInfo baseFileInfo)
        {
            if (!IsShareRequest(baseFileInfo.UserName).GetValueOrDefault(false))
            {
                return string.Empty;
            }
            return baseFileInfo.UserId;
        }

        /// <summary>
        /// When UserInfo has the form zone*user, the user part is the real user id; otherwise
        /// UserId is used.
        /// </summary>
        public string GetUserIdFromBaseFileInfo(BaseFileInfo baseFileInfo)
        {
            var (isShareRequest, _, uzerId) = ExtractUserInfo(baseFileInfo.UserInfo);
            if (!isShareRequest)
            {
                return baseFileInfo.UserId;
            }
            return uzerId;
        }

        #endregion // wopi File Methods
    }
}
