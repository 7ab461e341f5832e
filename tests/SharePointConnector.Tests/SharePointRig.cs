using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Principal;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MeldaRix.Api.Web.Common.MessageHandlers;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.Extensions.Options;
using Newtonsoft.Json.Linq;

namespace SharePointConnector.Tests
{
    /// <summary>
    /// A SharePoint site for the connector: the SharePoint stand-in over a folder with two libraries, a choice and a
    /// managed-metadata column and their terms; the connector's options (enabled flags, white list, the id key
    /// protected as TempData4) through V6Config; a zone (storage-center settings, a local config service with the zone
    /// secret, the cloud-API stand-in); and the site's Web API pipeline served in memory under Mono.
    /// </summary>
    public static class SharePointRig
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "sharepoint-connector-" + Guid.NewGuid().ToString("n"));
        public static readonly string SiteFolder = Path.Combine(Root, "site");
        public static readonly string SiteUrl;
        public static readonly string TopicTermSet = "7f1c3a52-4b0e-4d43-9a41-2f0d5c1e8a11";
        public static readonly string FinanceTerm = "0b5a1e92-96e4-4c55-b4b5-4d7a5c0f1d01";
        public static readonly string ZoneId = "zsharepoint1";
        public static readonly string ZoneSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        public const string ZoneUserId = "zu-sp-alice";
        public static readonly string CloudUrl;
        private static readonly string Key;
        private static readonly Process StandIn;
        private static readonly Process Cloud;
        private static readonly HttpListener ConfigService = new HttpListener();
        private static readonly object SettingsSystem;

        static SharePointRig()
        {
            var repo = Path.GetDirectoryName(typeof(SharePointRig).Assembly.Location);
            while (!System.IO.File.Exists(Path.Combine(repo, "Backend.sln")))
            {
                repo = Path.GetDirectoryName(repo);
            }
            // The process stands where the host puts the site: its application path is a folder holding the site's
            // Web.config, as /sp, so System.Web reads the site's settings (cookies, appSettings).
            var web = Path.Combine(Root, "web");
            Directory.CreateDirectory(web);
            System.IO.File.Copy(Path.Combine(repo, "017_SharePointConnector", "src", "Web.config"), Path.Combine(web, "Web.config"));
            AppDomain.CurrentDomain.SetData(".appPath", web + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/sp");
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ConfigurationFile = Path.Combine(web, "Web.config");
            // Mono's System.Web takes the configuration system over on its first use; the process's own one is kept.
            SettingsSystem = typeof(System.Configuration.ConfigurationManager).GetProperty("ConfigurationSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            System.Web.HttpUtility.UrlEncode(string.Empty);
            KeepAppSettings();
            CommonAppFolders.SetRoot(Root);
            Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);

            Directory.CreateDirectory(Path.Combine(SiteFolder, "Shared Documents", "Plans"));
            Directory.CreateDirectory(Path.Combine(SiteFolder, "Archive"));
            Directory.CreateDirectory(Path.Combine(SiteFolder, "_standin"));
            System.IO.File.WriteAllText(Path.Combine(SiteFolder, "_standin", "lists.json"), new JObject
            {
                ["Shared Documents"] = new JObject
                {
                    ["fields"] = new JArray
                    {
                        new JObject { ["internalName"] = "Department", ["title"] = "Department", ["fieldTypeKind"] = 6, ["typeAsString"] = "Choice", ["choices"] = new JArray("Sales", "Legal") },
                        new JObject { ["internalName"] = "Topic", ["title"] = "Topic", ["fieldTypeKind"] = 0, ["typeAsString"] = "TaxonomyFieldType", ["termSetId"] = TopicTermSet, ["defaultValue"] = "" },
                        new JObject { ["internalName"] = "Reviewer", ["title"] = "Reviewer", ["fieldTypeKind"] = 2, ["typeAsString"] = "Text", ["required"] = true, ["maxLength"] = 64 },
                    },
                    ["contentTypes"] = new JArray
                    {
                        new JObject { ["name"] = "Document", ["id"] = "0x0101", ["fields"] = new JArray("Title", "FileLeafRef", "Department", "Topic", "Reviewer") },
                        new JObject { ["name"] = "Folder", ["id"] = "0x0120", ["fields"] = new JArray("Title", "FileLeafRef") },
                    },
                },
                ["terms"] = new JArray
                {
                    new JObject { ["id"] = FinanceTerm, ["label"] = "Finance", ["termSetId"] = TopicTermSet },
                    new JObject { ["id"] = Guid.NewGuid().ToString(), ["label"] = "Travel", ["termSetId"] = TopicTermSet },
                },
            }.ToString());

            SiteUrl = "http://127.0.0.1:" + FreePort();
            var standIn = Path.Combine(repo, "stubs", "SharePointStandIn", "bin", "Debug", "net10.0");
            StandIn = Process.Start(new ProcessStartInfo("dotnet", $"SharePointStandIn.dll --urls {SiteUrl} --StandIn:Root={SiteFolder} --StandIn:User=alice@example.com")
            { WorkingDirectory = standIn, UseShellExecute = false, RedirectStandardOutput = true });
            StandIn.OutputDataReceived += (s, e) => { };
            StandIn.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                foreach (var process in new[] { StandIn, Cloud })
                {
                    if (!process.HasExited)
                    {
                        process.Kill();
                    }
                }
                try
                {
                    Directory.Delete(Root, true);
                }
                catch (IOException)
                {
                }
            };

            // The zone: the storage center's settings, a local config service giving the zone secret (under the pass
            // phrase), and the cloud-API stand-in as the zone's MeldaRix URL with sharing of connector items allowed.
            var passPhrase = Guid.NewGuid().ToString("n");
            var storage = Path.Combine(Root, "storage");
            Directory.CreateDirectory(storage);
            CloudUrl = "http://127.0.0.1:" + FreePort() + "/";
            string configServiceUrl = "http://127.0.0.1:" + FreePort() + "/";
            var settings = JObject.Parse(System.IO.File.ReadAllText(Path.Combine(repo, "017_SharePointConnector", "src", "default.settings.json")));
            var sc = (JObject)settings["storage-center"];
            sc["StorageLocation"] = storage;
            sc["TempData1"] = passPhrase.ProtectBase64();
            sc["ZoneId"] = ZoneId;
            sc["StorageCenterId"] = "sc-sharepoint";
            sc["MeldaRixUrl"] = CloudUrl;
            sc["ConfigServiceUrl"] = configServiceUrl;
            sc["PrimaryConfigServiceUrl"] = configServiceUrl;
            System.IO.File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());
            var storageCenterConfig = System.Text.Encoding.UTF8.GetBytes(new JObject
            {
                ["MeldaRixUrl"] = CloudUrl,
                ["ZoneID"] = ZoneId,
                ["StorageLocation"] = storage,
                ["SPEnabled"] = "true",
                ["TempData2"] = OnPremise.EncryptKeyAES(ZoneSecret, passPhrase)
            }.ToString());
            // The connector's binding (its external address, which favorites' links name) and the storage center's config.
            var sharePointInfo = System.Text.Encoding.UTF8.GetBytes(new JObject
            {
                ["sharePointInfo"] = new JObject { ["Key"] = "sc-sharepoint", ["Value"] = new JObject { ["externalAddress"] = "https://sp.zone.example" }.ToString() }
            }.ToString());
            ConfigService.Prefixes.Add(configServiceUrl);
            ConfigService.Start();
            Task.Run(() =>
            {
                while (ConfigService.IsListening)
                {
                    var context = ConfigService.GetContext();
                    var answer = context.Request.Url.AbsolutePath.Contains("/api/sharepointinfo/") ? sharePointInfo : storageCenterConfig;
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });
            Cloud = Process.Start(new ProcessStartInfo("dotnet",
                $"CloudApiStandIn.dll --urls {CloudUrl.TrimEnd('/')} --StandIn:ZoneId={ZoneId} --StandIn:ZoneSecret={ZoneSecret} --StandIn:AccountPreferences:EnableSharingConnectorItems=true --StandIn:Users=alice@example.com")
            { WorkingDirectory = Path.Combine(repo, "stubs", "CloudApiStandIn", "bin", "Debug", "net10.0"), UseShellExecute = false, RedirectStandardOutput = true });
            Cloud.OutputDataReceived += (s, e) => { };
            Cloud.BeginOutputReadLine();

            // The ASP.NET host the site runs in (its background work queue takes the share copies).
            var host = typeof(System.Web.Hosting.HostingEnvironment).Assembly.GetType("System.Web.Hosting.BareApplicationHost");
            typeof(System.Web.Hosting.HostingEnvironment).GetField("Host", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                .SetValue(null, Activator.CreateInstance(host, true));

            Key = OnPremise.CreateEncryptionKey();
            V6Config.SetServiceProvider(new OptionsProvider(V6Config.ServiceProvider));
            SetOptions(read: true, write: true);

            for (int i = 0; i < 100; i++)
            {
                try
                {
                    new WebClient().DownloadString(SiteUrl + "/_vti_bin/standin/web");
                    CloudApi("/sf/v3/Items(box)");
                    break;
                }
                catch (WebException)
                {
                    Thread.Sleep(200);
                }
            }
        }

        /// <summary>The connector's options as the settings file holds them (the site's URL white-listed).</summary>
        public static void SetOptions(bool read, bool write, string whiteList = null)
        {
            OptionsProvider.Current = new SharePointConnectorOptions
            {
                IsEnabled = true,
                IsReadEnabled = read,
                IsWriteEnable = write,
                WhiteList = whiteList ?? SiteUrl,
                BlackList = string.Empty,
                TempData4 = Key.ProtectBase64(),
            };
        }

        public static string Disk(string serverRelativeUrl)
        {
            return Path.Combine(SiteFolder, serverRelativeUrl.TrimStart('/'));
        }

        public static void PutFile(string serverRelativeUrl, string text)
        {
            System.IO.File.WriteAllText(Disk(serverRelativeUrl), text);
        }

        /// <summary>The connector's id of an item: ByPath resolves its full URL.</summary>
        public static async Task<string> IdOf(string serverRelativeUrl)
        {
            var response = await Send(HttpMethod.Get, "http://localhost/sp/v3/Items/ByPath?path=" + Uri.EscapeDataString(SiteUrl + serverRelativeUrl));
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            return (string)JObject.Parse(body)["Id"];
        }

        public static async Task<JToken> Json(HttpResponseMessage response)
        {
            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + ": " + body + " " + ErrorLog.Last);
            return string.IsNullOrEmpty(body) ? null : JToken.Parse(body);
        }

        /// <summary>Puts the process's configuration system back where System.Web took it over.</summary>
        public static void KeepAppSettings()
        {
            var manager = typeof(System.Configuration.ConfigurationManager);
            if (manager.GetProperty("ConfigurationSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null) != SettingsSystem)
            {
                manager.GetMethod("ChangeConfigurationSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).Invoke(null, new[] { SettingsSystem });
            }
        }

        /// <summary>
        /// The site's pipeline (WebApiConfig.Register and Application_Start's message handlers) with HttpContext.Current
        /// set for the request, as the ASP.NET host sets it. Signed in, the caller is a Windows identity, and IIS's Windows
        /// authentication (which the site's CustomAuthorize and SetSessionCookie check, and which Mono cannot give:
        /// WindowsIdentity.User and AccessToken are not implemented there) is stood in for by a filter that admits it.
        /// </summary>
        public static Task<HttpResponseMessage> Send(HttpMethod method, string url, string json = null, bool signedIn = true, string range = null, byte[] bytes = null, System.Web.HttpCookie cookie = null)
        {
            System.Runtime.Remoting.Messaging.CallContext.FreeNamedDataSlot("c");
            var uri = new Uri(url);
            var request = new System.Web.HttpRequest("", uri.GetLeftPart(UriPartial.Path), uri.Query.TrimStart('?'));
            var context = new System.Web.HttpContext(request, new System.Web.HttpResponse(new StringWriter()));
            if (cookie != null)
            {
                request.Cookies.Add(cookie);
            }
            if (signedIn)
            {
                // The session the site's cache holds for the signed-in user, with the zone user it found for them.
                var token = Guid.NewGuid().ToString("n");
                System.Web.HttpRuntime.Cache[token] = new SessionCookieAttribute("S-1-5-21-1-2-3-1001", string.Empty, ZoneUserId);
                request.Cookies.Add(new System.Web.HttpCookie("SPConnector_AuthId", token));
                context.User = new WindowsPrincipal(new WindowsIdentity(WindowsIdentity.GetCurrent().Token, "Negotiate", WindowsAccountType.Normal, true));
            }
            System.Runtime.Remoting.Messaging.CallContext.LogicalSetData("c", context);
            KeepAppSettings();
            var config = new HttpConfiguration(new HttpRouteCollection("/sp"));
            config.IncludeErrorDetailPolicy = IncludeErrorDetailPolicy.Always;
            config.Services.Add(typeof(System.Web.Http.ExceptionHandling.IExceptionLogger), new ErrorLog());
            WebApiConfig.Register(config);
            config.MessageHandlers.Add(new CorsHandler());
            config.MessageHandlers.Add(new MethodOverrideHandler());
            if (signedIn)
            {
                var providers = config.Services.GetFilterProviders().ToList();
                config.Services.Clear(typeof(IFilterProvider));
                foreach (var provider in providers)
                {
                    config.Services.Add(typeof(IFilterProvider), new WindowsSignIn(provider));
                }
            }
            var message = new HttpRequestMessage(method, url);
            if (json != null)
            {
                message.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            }
            if (bytes != null)
            {
                message.Content = new ByteArrayContent(bytes);
            }
            if (range != null)
            {
                message.Headers.TryAddWithoutValidation("Range", range);
            }
            return new HttpMessageInvoker(new HttpServer(config)).SendAsync(message, CancellationToken.None);
        }

        private static int FreePort() => FreePorts.Next();

        /// <summary>Stands in for IIS's Windows authentication: the site's sign-in filters admit the request's Windows identity.</summary>
        /// <summary>A request straight to the cloud-API stand-in, zone-signed (zoneid and h over the path and query).</summary>
        public static JToken CloudApi(string pathAndQuery)
        {
            string signed = pathAndQuery + (pathAndQuery.Contains("?") ? "&" : "?") + "zoneid=" + ZoneId;
            using (var hmac = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(ZoneSecret)))
            {
                signed += "&h=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(signed))));
            }
            using (var client = new WebClient())
            {
                return JToken.Parse(client.DownloadString(CloudUrl.TrimEnd('/') + signed));
            }
        }

        /// <summary>The last exception the pipeline met (the site answers most of them with a generic message).</summary>
        private sealed class ErrorLog : System.Web.Http.ExceptionHandling.ExceptionLogger
        {
            public static Exception Last;

            public override void Log(System.Web.Http.ExceptionHandling.ExceptionLoggerContext context)
            {
                Last = context.Exception;
            }
        }

        private sealed class WindowsSignIn : IFilterProvider
        {
            private readonly IFilterProvider inner;

            public WindowsSignIn(IFilterProvider inner)
            {
                this.inner = inner;
            }

            public IEnumerable<FilterInfo> GetFilters(HttpConfiguration configuration, HttpActionDescriptor actionDescriptor)
            {
                return inner.GetFilters(configuration, actionDescriptor)
                    .Select(f => f.Instance is CustomAuthorize || f.Instance is SetSessionCookieAttribute ? new FilterInfo(new Admit(f.Instance as SetSessionCookieAttribute), f.Scope) : f);
            }
        }

        /// <summary>
        /// Admits the signed-in caller; where the site's SetSessionCookie looks the zone user up (and keeps the cloud
        /// client on the request), it runs the site's own lookup (ShareUtility.GetZoneUserIdAsync) as that filter does
        /// with a control plane (the loopback cloud stand-in is none by 002's rule, so that check is left out here).
        /// </summary>
        private sealed class Admit : ActionFilterAttribute
        {
            private readonly bool lookup;

            public Admit(SetSessionCookieAttribute session)
            {
                lookup = session != null && (bool)typeof(SetSessionCookieAttribute).GetField("_performZuidLookup", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance).GetValue(session);
            }

            public override async Task OnActionExecutingAsync(HttpActionContext actionContext, CancellationToken cancellationToken)
            {
                if (lookup && !actionContext.Request.RequestUri.Query.Contains("direct=true"))
                {
                    var shareUtility = typeof(SetSessionCookieAttribute).Assembly.GetType("SharePointConnector.Util.ShareUtility");
                    await (Task<string>)shareUtility.GetMethod("GetZoneUserIdAsync", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static)
                        .Invoke(null, new object[] { actionContext.Request });
                }
            }
        }

        /// <summary>V6Config's services, with the connector's options as the rig sets them.</summary>
        private sealed class OptionsProvider : IServiceProvider
        {
            public static SharePointConnectorOptions Current;
            private readonly IServiceProvider inner;

            public OptionsProvider(IServiceProvider inner)
            {
                this.inner = inner;
            }

            public object GetService(Type serviceType)
            {
                return serviceType == typeof(IOptionsMonitor<SharePointConnectorOptions>) ? new Monitor() : inner.GetService(serviceType);
            }

            private sealed class Monitor : IOptionsMonitor<SharePointConnectorOptions>
            {
                public SharePointConnectorOptions CurrentValue => Current;

                public SharePointConnectorOptions Get(string name) => Current;

                public IDisposable OnChange(Action<SharePointConnectorOptions, string> listener) => null;
            }
        }
    }
}
