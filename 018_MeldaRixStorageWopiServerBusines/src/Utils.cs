/*
 * Helpers for the WOPI host: building signed or hashed outbound URLs to the MeldaRix API, creating
 * and recognising partial access tokens, and classifying item ids, file extensions and share
 * users. Office Online discovery XML is held in a process-wide MemoryCache keyed by the Office
 * server URL. A request for an app URL loads that XML on a miss, keeps it for one day, and picks
 * an action's urlsrc by XPath. When an entry is removed, a callback fetches it again, but only if
 * the URL still matches the configured Office Online server. Instance methods read settings from
 * the injected IConfig, while the static members share the cache and a token generator built from
 * a fresh Config.
 */
using System;
using System.IO;
using System.Web;
using System.Xml;
using System.Collections.Generic;
using System.Runtime.Caching;
using System.Text;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.Api.Client.Models;
using log4net;
using MeldaRix.Storage.Wopi.Models;
using MeldaRix.Storage.Wopi.Models.OfficeModels;
using MeldaRix.Libraries.Common;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Extensions;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security.Jwt;
using System.Net.Http;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic
{
    public class Utils : IUtils
    {
        /// <summary>
        /// Static fields initialise in textual order, so the factory must stay above the generator
        /// that is created from it.
        /// </summary>
        private static readonly IAccessTokenGeneratorFactory _tokenGeneratorFactory =
            new AccessTokenGeneratorFactory(new Config());
        private static readonly IAccessTokenGenerator _tokenGenerator = _tokenGeneratorFactory.Create();
        private static ILog Log = log4net.LogManager.GetLogger(typeof(Utils));

        /// <summary>
        /// Runs whenever an entry leaves the cache, including its one-day expiry. Re-loading right
        /// away keeps the discovery XML warm for the active server. The reload is not blocked by
        /// the Contains check in LoadHostingDiscovery, because the entry is already gone.
        /// </summary>
        private static readonly CacheEntryRemovedCallback WopiDiscoveryXmlRemoved =
            (arguments) =>
            {
                if (IsOwaUrlStillActive(arguments.CacheItem.Key))
                {
                    LoadHostingDiscovery(arguments.CacheItem.Key);
                }
                else
                {
                    Log.Info($"Discovery cache expired for {LogRedaction.RedactUrl(arguments.CacheItem.Key)} - URL is no longer configured, not re-fetching.");
                }
            };

        /// <summary>
        /// Keys are the Office server URLs exactly as callers pass them, and values are parsed
        /// XmlDocuments. Every caller of GetHostingDiscoveryXMLDoc and LoadHostingDiscovery shares
        /// this cache.
        /// </summary>
        public static MemoryCache HostingDiscoveryCache = new MemoryCache("OfficeOnlineDiscoveryCache");

        /// <summary>
        /// Accepts only ASCII letters, digits, underscore and hyphen, with at least one character.
        /// Empty strings and ids containing dots, slashes or spaces fail.
        /// </summary>
        public static Regex FileIdRegex = new Regex("^[0-9a-zA-Z_-]+$", RegexOptions.IgnoreCase | RegexOptions.Compiled);

        public static void LoadHostingDiscovery(string officeOnlineUrl)
        {
            LoadHostingDiscovery(officeOnlineUrl, OnPremise.LoadXmlDoc);
        }

        /// <summary>
        /// The loader parameter lets the fetch be swapped out. The public overload always passes
        /// OnPremise.LoadXmlDoc.
        /// </summary>
        internal static void LoadHostingDiscovery(string officeOnlineUrl, Func<string, XmlDocument> loadXmlDoc)
        {
            // An entry that is already cached returns at once, so repeated calls cause no network
            // traffic until the entry expires.
            if (HostingDiscoveryCache.Contains(officeOnlineUrl))
            {
                return;
            }

            var hostingDiscoveryXml = new XmlDocument();
            // Trailing slashes are trimmed before the path is appended, so a base URL ending in
            // "/" yields one slash before "hosting/discovery" rather than two.
            string discoveryPageUrl = $"{officeOnlineUrl.TrimEnd('/')}/hosting/discovery";

            try
            {
                hostingDiscoveryXml = loadXmlDoc(discoveryPageUrl);
            }
            catch (Exception e)
            {
                // Only validation failures add their reason to the log. For any failure the
                // exception is rethrown after logging and nothing is cached, so the next call
                // tries the fetch again.
                string validationReason = e is DiscoveryUrlValidationException validationException
                    ? ", ValidationReason: " + validationException.Reason
                    : string.Empty;
                Log.Error($"Exception in LoadHostingDiscovery(). discoveryPageUrl: {LogRedaction.RedactUrl(discoveryPageUrl)}, ExceptionType: {e.GetType().FullName}{validationReason}");
                throw;
            }

            // The expiry is absolute, one day after the load, not sliding, so frequent use does
            // not extend it.
            var expiration = DateTimeOffset.Now;
            expiration = expiration.AddDays(1);

            // MemoryCache.Add does not overwrite an entry that another thread added after the
            // Contains check; in that case the existing document is kept.
            HostingDiscoveryCache.Add(officeOnlineUrl, hostingDiscoveryXml, new CacheItemPolicy
            {
                AbsoluteExpiration = expiration,
                RemovedCallback = WopiDiscoveryXmlRemoved
            });
            Log.Debug($"Hosting xml page added to in-memory cache with expiration time {expiration}");
        }

        /// <summary>
        /// Returns true when the discovery URL matches the currently configured Office Online
        /// server URI. Fails open (returns true) if config cannot be read, to avoid dropping
        /// entries during transient read failures.
        /// </summary>
        private static bool IsOwaUrlStillActive(string owaUrl)
        {
            try
            {
                // A null options object or a null server URI makes activeUrl null. That compares
                // unequal to any non-null key, so the entry is not reloaded.
                var opts = V6Config.Get<MeldaRix.StorageCenter.Common.Configuration.WopiServerOptions>();
                var activeUrl = opts?.OfficeOnlineServerUri?.ToString();
                return string.Equals(activeUrl, owaUrl, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception e)
            {
                // Config read failure — assume URL is still active rather than dropping the cache entry
                Log.Warn($"IsOwaUrlStillActive: Unable to read current config, assuming URL is still active. Error: {LogRedaction.DescribeException(e)}");
                return true;
            }
        }

        /// <summary>
        /// Appends the bot id, the explicit one first and the configured one otherwise, unless the
        /// zone id already contains "*". For example, "Z" with botId "*B" becomes "Z*B", while
        /// "Z*B" comes back unchanged. A null or blank zone id also takes the append branch; with
        /// null, the result is just the bot id.
        /// </summary>
        public string GetCompleteZoneId(string zoneId, string botId = null)
        {
            if (string.IsNullOrWhiteSpace(zoneId) || !zoneId.Contains("*"))
            {
                return zoneId + (botId ?? _config.BotId);
            }

            return zoneId;
        }

        /// <summary>
        /// A null config value counts as false, so co-authoring needs both the config flag and the
        /// caller's flag to be true.
        /// </summary>
        public bool ShouldWorkInCoAuthMode(bool coauthEnabled)
        {
            // Intersection of coauth enabled across O365 and SF
            return _config.CoauthEnabled.GetValueOrDefault() & coauthEnabled;
        }


        /// <summary>
        /// Matches the prefix anywhere in the token, not only at its start. A null token gives
        /// false.
        /// </summary>
        public bool IsPartialAccessToken(string accessToken)
        {
            return accessToken?.Contains(DUMMY_PREFIX) ?? false;
        }

        public const string DUMMY_PREFIX = "$$$$";

        private readonly IConfig _config;
        private readonly IAccessTokenGenerator _partialTokenGenerator;

        /// <summary>
        /// The token generator is optional; when it is null, partial tokens come from the shared
        /// static generator.
        /// </summary>
        public Utils(IConfig config, IAccessTokenGenerator tokenGenerator = null)
        {
            _config = config;
            _partialTokenGenerator = tokenGenerator;
        }

        /// <summary>
        /// Packs the owner, zone, URL and stream, stamped with the current UTC time, into a
        /// container info. The generator then emits a token carrying DUMMY_PREFIX, which
        /// IsPartialAccessToken later detects.
        /// </summary>
        public string CreatePartialAccessToken(string ownerId, string zoneId, string meldarixUrl, string streamId)
        {
            var info = new BoundContainerInfo()
            {
                DateTimeRequestMade = DateTime.UtcNow,
                OwnerId = ownerId,
                MeldaRixUrl = meldarixUrl,
                StreamId = streamId,
                ZoneId = zoneId,
            };

            var partialTokenGenerator = _partialTokenGenerator ?? _tokenGenerator;
            return partialTokenGenerator.GeneratePartialToken(info, DUMMY_PREFIX);
        }

        /// <summary>
        /// The zone id is completed with the configured bot id before the API call. The returned
        /// JSON is deserialised, and the access token is read from its nested bootstrap info.
        /// </summary>
        public async Task<string> GetNewAccessTokenFromMeldaRixAsync(string streamId, string zoneId, string meldaRixUrl, string ownerId, string logId, string meldaRixCorrelationId)
        {
            string completeZoneId = GetCompleteZoneId(zoneId);
            string meldaRixDomain = GetMeldaRixDomain(meldaRixUrl).TrimEnd('\\', '/');
            var bootstrapResult = await new ApiHelper(_config) { CorrelationId = meldaRixCorrelationId }.GetNewAccessTokenAsync(streamId, meldaRixUrl, completeZoneId, streamId, ownerId, logId);

            var wopiBootStrapResult = SafeJsonConverter.Deserialize<BootStrapOperationsResult>(bootstrapResult);
            string filePathAccessToken = wopiBootStrapResult.BootStrapAccessTokenInfo.AccessTokenInfo.AccessToken;

            return filePathAccessToken;
        }

        /// <summary>
        /// Returns the text after the last dot, so "a.b.com" gives "com". A string without a dot
        /// gives LastIndexOf -1, so the whole string comes back.
        /// </summary>
        public string GetMeldaRixDomain(string meldaRixControlPlane)
        {
            return meldaRixControlPlane.Substring(meldaRixControlPlane.LastIndexOf(".") + 1);
        }

        /// <summary>
        /// Validates and cleans the URL.
        /// Throws an InvalidOperationException if the URL is not valid.
        /// </summary>
        /// <param name="url">The url to validate</param>
        /// <returns>The cleaned URL</returns>
        /// <exception cref="InvalidOperationException">An exception is thrown if the url is unsafe or not an approved URL</exception>
        public string ValidateUrl(string url)
        {
            // Any URL the outbound policy rejects against the configured trusted domains throws
            // here. Every URL builder below calls this first, so none of them emits an unvalidated
            // host.
            if (!WopiOutboundUrlPolicy.TryValidateControlPlaneUrl(url, _config.TrustedDomains, out string cleanedUrl))
            {
                throw new InvalidOperationException("Untrusted MeldaRix URL");
            }

            return cleanedUrl;
        }

        /// <summary>
        /// The input is encoded to UTF-8 bytes, and those bytes are then decoded as UTF-7. The
        /// stream and log ids are not used.
        /// </summary>
        public string GetUtf8EncodedString(string streamId, string logId, string inputString)
        {
            byte[] namebytes = Encoding.UTF8.GetBytes(inputString);
            return Encoding.UTF7.GetString(namebytes);
        }

        public string CreateMeldaRixApiUrl(string meldaRixUrl)
        {
            meldaRixUrl = ValidateUrl(meldaRixUrl);

            // Trailing slashes or backslashes are trimmed before "/sf/v3" is appended, so the API
            // root never gets a doubled separator.
            return meldaRixUrl.TrimEnd('\\', '/') + "/sf/v3";
        }

        public string CreateMeldaRixDownloadApiUrl(string id, string meldaRixUrl, string zoneId, string userId, string botId, string meldaRixCorrelationId)
        {
            meldaRixUrl = ValidateUrl(meldaRixUrl);
            string secret = _config.BotZoneSecret;
            string downloadUrl;
            string zoneHash;

            // The expiry is the local current time plus the configured TTL, expressed as Unix
            // time. It goes into the query string as "exp".
            var ttl = DateTime.Now.AddMinutes(_config.DownloadUrlTTLInMinutes).ToUnixTime().ToString();
            // With signing on, the URL carries no "zuid"; the user id is handed to the JWT signer
            // instead. Without signing, "zuid" is part of the hashed query.
            if (_config.SignDownloadUrls)
            {

                JwtUrlSignatureHelper jwtHelper = new JwtUrlSignatureHelper(secret);
                jwtHelper.SignatureTTLInMinutes = _config.SignatureTTLInMinutes;
                downloadUrl = $"{meldaRixUrl}/sf/v3/Items({id})/Download" +
                              $"?zoneid={GetCompleteZoneId(zoneId, botId)}" +
                              $"&exp={ttl}" +
                              $"&cid={meldaRixCorrelationId}";
                downloadUrl = jwtHelper.SignUrlWithJwt(HttpMethod.Get.Method, new Uri(downloadUrl), userId, "").ToString();
            }
            else
            {
                //Use the hash authentication (no JWT signing options
                downloadUrl = $"{meldaRixUrl}/sf/v3/Items({id})/Download" +
                              $"?zoneid={GetCompleteZoneId(zoneId, botId)}" +
                              $"&zuid={userId}" +
                              $"&exp={ttl}" +
                              $"&cid={meldaRixCorrelationId}";
            }
            // The zone hash is computed over the finished URL, including any JWT parameters, using
            // the bot zone secret. It is escaped and appended last, as "h".
            zoneHash = new ApiHelper(_config) { CorrelationId = meldaRixCorrelationId }.HashZoneAuth(downloadUrl, secret);

            return downloadUrl + $"&h={Uri.EscapeDataString(zoneHash)}";
        }

        public string CreateMeldaRixWopiBootStrapperApiUrl(string meldaRixUrl, string zoneId, string userId, string streamId, string logId, string parentStreamId, string meldaRixCorrelationId)
        {
            // Convenience overload that sends an empty share id.
            return CreateMeldaRixWopiBootStrapperApiUrl(meldaRixUrl, new CreateBootstrapperUrlRequest(zoneId, userId, streamId, string.Empty, logId, parentStreamId, meldaRixCorrelationId));
        }

        public string CreateMeldaRixWopiBootStrapperApiUrl(string meldaRixUrl, CreateBootstrapperUrlRequest request)
        {
            string validatedMeldaRixUrl = ValidateUrl(meldaRixUrl);
            // Zone id, user id and share id go into the query as given. The hash below covers
            // exactly this string, so adding or reordering parameters changes the hash.
            string zoneAuthInfo = $"{validatedMeldaRixUrl}/sf/v3/WopiEcosystem/wopibootstrapper?zoneid={request.ZoneId}&zuid={request.UserId}&shareid={request.ShareId}";

            var apiHelper = new ApiHelper(_config) { CorrelationId = request.MeldaRixCorrelationId };
            string zoneHash = apiHelper.HashZoneAuth(zoneAuthInfo, _config.BotZoneSecret);
            // A blank hash is logged, and an empty string comes back instead of a URL, so callers
            // must check for empty before using the result.
            if (string.IsNullOrWhiteSpace(zoneHash))
            {
                Log.Error($"Hash calculation unsuccessful. streamId: {request.StreamId}, meldaRixUrl: {LogRedaction.RedactUrl(zoneAuthInfo)}, logId: {request.LogId}, parentStreamId: {request.ParentStreamId}");
                return string.Empty;
            }

            return zoneAuthInfo + $"&h={Uri.EscapeDataString(zoneHash)}";
        }

        public bool? IsShareRequest(string userName)
        {
            // Reports true for a blank user name or the fixed share-user name, compared
            // case-insensitively. Despite the nullable return type, it never returns null.
            return string.IsNullOrWhiteSpace(userName) || userName.Equals("MeldaRix Share User", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// The type is judged by a two-letter prefix, case-insensitively: "fi" for files, "fo" for
        /// folders, "st" for streams. Null or empty ids give false.
        /// </summary>
        public static bool IsFile(string itemId)
        {
            return !string.IsNullOrEmpty(itemId) && itemId.StartsWith("fi", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsFolder(string itemId)
        {
            return !string.IsNullOrEmpty(itemId) && itemId.StartsWith("fo", StringComparison.OrdinalIgnoreCase);
        }

        public static bool IsStreamID(string itemId)
        {
            return !string.IsNullOrEmpty(itemId) && itemId.StartsWith("st", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Returns null on every failure path (blank URL, unsafe name or extension, discovery load
        /// error, empty document, missing zone or no matching action), and logs each one. It never
        /// throws to the caller.
        /// </summary>
        public static string GetCompleteWopiAppUrl(string wopiAppUrl, string appName, string fileExtension)
        {
            if (string.IsNullOrWhiteSpace(wopiAppUrl))
            {
                Log.Error("Invalid wopiAppUrl: " + LogRedaction.RedactUrl(wopiAppUrl));
                return null;
            }

            // A leading dot is dropped because discovery XML lists extensions without it, so
            // ".docx" and "docx" behave the same.
            if (!string.IsNullOrEmpty(fileExtension) && fileExtension.StartsWith("."))
            {
                fileExtension = fileExtension.Substring(1);
            }

            // Validate that appName and fileExtension don't contain unexpected characters
            if (!IsValidXPathValue(appName) || !IsValidXPathValue(fileExtension))
            {
                Log.Error($"Invalid input for XPath expression. appName: {appName}, fileExtension: {fileExtension}");
                return null;
            }

            XmlDocument doc;
            try
            {
                doc = GetHostingDiscoveryXMLDoc(wopiAppUrl);
            }
            catch (Exception e)
            {
                Log.Error($"Failed to get discovery XML for wopiAppUrl: {LogRedaction.RedactUrl(wopiAppUrl)}. ExceptionType: {e.GetType().FullName}");
                return null;
            }
            if (doc == null || !doc.HasChildNodes)
            {
                Log.Error("Can't get complete WopiAppUrl - discovery doc is empty. WopiAppUrl: " + LogRedaction.RedactUrl(wopiAppUrl));
                return null;
            }

            // First, locate the external-https net zone.
            XmlNode externalHttpsZoneNode = doc.SelectSingleNode("//wopi-discovery/net-zone[@name='external-https']");
            if (externalHttpsZoneNode == null)
            {
                Log.Error($"Can't find external-https net-zone in discovery doc. WopiAppUrl: {LogRedaction.RedactUrl(wopiAppUrl)}");
                return null;
            }

            // Prefer "view_comment" for .pdf files; otherwise default to "view".
            foreach (string action in BuildActionsToTry("view", fileExtension))
            {
                if (!IsValidXPathValue(action))
                {
                    continue;
                }

                // Each action is tried three ways: under the named app, then any app whose action
                // is marked default, then any app with that action and extension.
                XmlNode xmlNode = externalHttpsZoneNode.SelectSingleNode($"app[@name='{appName}']/action[@name='{action}' and @ext='{fileExtension}']");

                // The default-flag lookup also replaces a node found under the named app when that
                // node has no usable urlsrc.
                if (xmlNode == null || xmlNode.Attributes["urlsrc"] == null || string.IsNullOrEmpty(xmlNode.Attributes["urlsrc"].Value))
                {
                    xmlNode = externalHttpsZoneNode.SelectSingleNode($"app/action[@default='true' and @name='{action}' and @ext='{fileExtension}']");
                }

                // Some environments advertise default view without a default editor.
                // Fall back to any non-empty matching action so specific app+ext URL wins.
                if (xmlNode == null)
                {
                    xmlNode = externalHttpsZoneNode.SelectSingleNode($"app/action[@name='{action}' and @ext='{fileExtension}']");
                }

                if (xmlNode != null && xmlNode.Attributes["urlsrc"] != null && !string.IsNullOrEmpty(xmlNode.Attributes["urlsrc"].Value))
                {
                    string wopiSchemaUrl = xmlNode.Attributes["urlsrc"].Value;
                    // Strip everything from the first '<' onward (the embedded sample query template)
                    int tagStart = wopiSchemaUrl.IndexOf('<');
                    // For example, a urlsrc of "…/viewer.aspx?<ui=UI_LLCC&>" comes back as
                    // "…/viewer.aspx?". A urlsrc without "<" is returned whole.
                    return tagStart >= 0 ? wopiSchemaUrl.Substring(0, tagStart) : wopiSchemaUrl;
                }
            }

            // If we got here, we were unable to find a matching action
            Log.Error($"Can't get complete WopiAppUrl from discovery doc. WopiAppUrl: {LogRedaction.RedactUrl(wopiAppUrl)}, appName: {appName}, ext: {fileExtension}");
            return null;
        }

        /// <summary>
        /// Validates that a string value is safe to use in an XPath expression.
        /// Rejects empty values and values containing quotes or square brackets.
        /// </summary>
        private static bool IsValidXPathValue(string value)
        {
            // Null and empty values are rejected, so no XPath query is ever built with an empty
            // attribute value.
            if (string.IsNullOrEmpty(value))
            {
                return false;
            }

            // Reject any characters that could be used for XPath injection
            return !value.Contains("'") &&
                   !value.Contains("\"") &&
                   !value.Contains("[") &&
                   !value.Contains("]");
        }

        /// <summary>
        /// Returns the requested action first, followed by fallbacks that depend on the extension;
        /// the duplicate checks stop the requested action appearing twice. A null action puts null
        /// first in the list.
        /// </summary>
        private static List<string> BuildActionsToTry(string action, string ext)
        {
            string requestedAction = action?.ToLowerInvariant();
            var actionsToTry = new List<string> { requestedAction };
            // The dot is added back because GetAppName matches dotted extensions. A null extension
            // becomes ".", which matches no case and falls into the last branch.
            string normalizedExt = "." + ext?.ToLowerInvariant();

            if (normalizedExt == ".pdf")
            {
                if (requestedAction != "view_comment" && !actionsToTry.Contains("view_comment"))
                {
                    actionsToTry.Add("view_comment");
                }

                if (requestedAction != "view" && !actionsToTry.Contains("view"))
                {
                    actionsToTry.Add("view");
                }
            }
            else if (!string.IsNullOrEmpty(GetAppName(normalizedExt)))
            {
                // Known Office extensions try "edit" before "view".
                if (requestedAction != "edit" && !actionsToTry.Contains("edit"))
                {
                    actionsToTry.Add("edit");
                }

                if (requestedAction != "view" && !actionsToTry.Contains("view"))
                {
                    actionsToTry.Add("view");
                }
            }
            else
            {
                // Unknown extensions try "view" before "edit".
                if (requestedAction != "view" && !actionsToTry.Contains("view"))
                {
                    actionsToTry.Add("view");
                }

                if (requestedAction != "edit" && !actionsToTry.Contains("edit"))
                {
                    actionsToTry.Add("edit");
                }
            }

            return actionsToTry;
        }

        /// <summary>
        /// Discovery load errors are not caught here and reach the caller. Only failures while
        /// evaluating the XPath expression are logged and turned into null.
        /// </summary>
        public static XmlNode GetXmlNodeFromDiscoveryPage(string wopiAppUrl, string xPathExpression)
        {
            XmlDocument xmlDoc = GetHostingDiscoveryXMLDoc(wopiAppUrl);
            if (!xmlDoc.HasChildNodes)
            {
                return null;
            }

            try
            {
                return xmlDoc.SelectSingleNode(xPathExpression);
            }
            catch (Exception e)
            {
                Log.Error($"Error in GetXmlNodeFromDiscoveryPage. WopiAppUrl: {LogRedaction.RedactUrl(wopiAppUrl)}, xPathExpression: {xPathExpression}, ExceptionType: {e.GetType().FullName}");
                return null;
            }
        }

        /// <summary>
        /// A cache miss triggers a synchronous network load, and the cached document is then read
        /// back by key.
        /// </summary>
        public static XmlDocument GetHostingDiscoveryXMLDoc(string wopiAppUrl)
        {
            if (!HostingDiscoveryCache.Contains(wopiAppUrl))
            {
                Log.Debug("Discovery xml page not found in in-memory cache. Making network call and loading it again.");
                LoadHostingDiscovery(wopiAppUrl); // adds discovery page to in-memory cache
            }

            return (XmlDocument)HostingDiscoveryCache.Get(wopiAppUrl);
        }

        /// <summary>
        /// Seeds the discovery cache with a pre-parsed XmlDocument. Internal/test use only —
        /// bypasses URL validation so tests can seed fixture XML without a live Office server.
        /// </summary>
        public static void SetDiscoveryXmlForTesting(string wopiAppUrl, System.Xml.XmlDocument xmlDocument)
        {
            // The entry lasts five minutes and has no removal callback, so it is not fetched again
            // when it expires. Set overwrites an existing entry, unlike the Add used by
            // LoadHostingDiscovery.
            var policy = new System.Runtime.Caching.CacheItemPolicy
            {
                AbsoluteExpiration = DateTimeOffset.Now.AddMinutes(5)
            };
            HostingDiscoveryCache.Set(wopiAppUrl, xmlDocument, policy);
        }

        public static string GetAppName(string extension)
        {
            // Matching is exact and case-sensitive and needs the leading dot; GetFileExtension
            // supplies extensions lowercased in that form. Unmatched extensions give an empty
            // string, which callers treat as an unknown app.
            switch (extension)
            {
                case ".doc":
                case ".docm":
                case ".docx":
                case ".dot":
                case ".dotm":
                case ".dotx":
                case ".odt":
                    return "Word";
                case ".ods":
                case ".xls":
                case ".xlsb":
                case ".xlsm":
                case ".xlsx":
                    return "Excel";
                case ".one":
                case ".onetoc2":
                    return "OneNote";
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
                    return "PowerPoint";
                case ".pdf":
                    return "WordPdf";
                case ".vsd":
                case ".vsdm":
                case ".vsdx":
                    return "Visio";
                case ".wopitest":
                    return "WopiTest";
                default:
                    return string.Empty;
            }
        }

        public static string GetFileExtension(string fileName)
        {
            if (string.IsNullOrEmpty(fileName))
            {
                return string.Empty;
            }

            // Lowercasing makes the result match GetAppName. "Report.DOCX" gives ".docx", and a
            // name with no extension gives an empty string.
            return Path.GetExtension(fileName.ToLower());
        }

        public static string RemoveQueryString(string url, string key)
        {
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
            {
                return url ?? string.Empty;
            }

            // The URL must be absolute, because this Uri constructor throws on relative input. Any
            // fragment is dropped.
            Uri uri = new Uri(url);
            var query = HttpUtility.ParseQueryString(uri.Query);
            query.Remove(key);
            var leftPart = uri.GetLeftPart(UriPartial.Path);
            // For example, removing "x" from "…/a?x=1&y=2" gives "…/a?y=2". When no parameters
            // remain, the "?" is left out. The remaining query is re-encoded by the collection's
            // ToString.
            return query.Count > 0 ? $"{leftPart}?{query}" : leftPart;
        }

        public (bool isValidUser, string shareId, string sessionId) ExtractUserInfo(string userInfo)
        {
            if (!string.IsNullOrEmpty(userInfo))
            {
                // Empty pieces are removed, so "S*T" and "S**T" both give exactly two tokens,
                // while "S*T*U" and a value without "*" are treated as invalid.
                string[] userInfoTokens = userInfo.Split(new[] { '*' }, StringSplitOptions.RemoveEmptyEntries);
                if (userInfoTokens.Length == 2)
                {
                    return (true, userInfoTokens[0], userInfoTokens[1]);
                }
            }

            return (false, null, null);
        }

        // Currently, IsShareViewRequest and IsShareEditRequest are independent of ShareURL checks
       
        public bool IsShareViewRequest(bool isShareRequest, string wopiAction)
        {
            // Compares against the enum member's name while ignoring case, so "view" and "VIEW"
            // both match FileAction.View.
            return isShareRequest && FileAction.View.ToString().Equals(wopiAction, StringComparison.CurrentCultureIgnoreCase);
        }

        public bool IsShareEditRequest(bool isShareRequest, string wopiAction)
        {
            return isShareRequest && FileAction.Edit.ToString().Equals(wopiAction, StringComparison.CurrentCultureIgnoreCase);
        }

        public string GetShareIdFromBaseFileInfoIfExists(BaseFileInfo baseFileInfo)
        {
            // For share requests, the UserId field holds the share id, so it is returned. Other
            // users get an empty string.
            if (!(IsShareRequest(baseFileInfo.UserName) ?? false))
            {
                return string.Empty;
            }

            return baseFileInfo.UserId;
        }

        public string GetUserIdFromBaseFileInfo(BaseFileInfo baseFileInfo)
        {
            (bool isValidUser, string shareId, _) = ExtractUserInfo(baseFileInfo.UserInfo);
            if (!isValidUser)
            {
                return baseFileInfo.UserId;
            }

            return shareId;
        }
    }
}
