extern alias cicohost;
using System;
using System.Collections.Generic;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Reflection;
using System.Security.Principal;
using System.ServiceModel;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Http;
using MeldaRix.Api.Web.Common.MessageHandlers;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Newtonsoft.Json.Linq;
using Host = cicohost::CICOHostLibrary;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace NetworkShareConnector.Tests
{
    /// <summary>
    /// What the site runs against, set up once per test process: the settings in a temporary configs folder (connector
    /// enabled, its id key, the zone secret handed out by a small local config service, check-in/check-out on with the
    /// host's endpoint), the host's service account in the run's own Mono registry, a share folder, the site's Web.config
    /// as the process configuration (its WCF client endpoint), and the check-in/check-out host (025) opened on net.tcp at
    /// 127.0.0.1 as 019 opens it.
    /// </summary>
    public static class SiteRig
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "cifs-site-" + Guid.NewGuid().ToString("n"));
        /// <summary>
        /// The share, as a UNC path (the connector refuses local drives). Under Mono with MONO_IOMAP=all (run-tests.sh sets
        /// it) \\localhost\name is the folder /localhost/name of this machine, which stands in for the file server.
        /// </summary>
        public static readonly string Share = @"\\localhost\cifs-site-" + Guid.NewGuid().ToString("n");
        public static readonly string ZoneSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        /// <summary>The cloud API stand-in (stubs/CloudApiStandIn) with the zone and one user, alice@example.com.</summary>
        public static readonly string CloudUrl;
        private static readonly object SettingsSystem;
        private static readonly HttpListener ConfigService = new HttpListener();
        private static readonly ServiceHost CicoHost;

        static SiteRig()
        {
            var repo = Path.GetDirectoryName(typeof(SiteRig).Assembly.Location);
            while (!File.Exists(Path.Combine(repo, "Backend.sln")))
            {
                repo = Path.GetDirectoryName(repo);
            }
            CommonAppFolders.SetRoot(Root);
            Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
            // The WCF client section of the site's Web.config becomes the process configuration (the test runner's own has no
            // client endpoint); System.Web takes the configuration system over on first use, so it is put back before each request.
            System.Web.HttpUtility.UrlEncode(string.Empty);
            var webConfig = System.Xml.Linq.XDocument.Load(Path.Combine(repo, "033_NetworkShareConnector", "src", "Web.config"));
            var processConfig = Path.Combine(Root, "site.config");
            new System.Xml.Linq.XDocument(new System.Xml.Linq.XElement("configuration", webConfig.Root.Element("system.serviceModel"))).Save(processConfig);
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ConfigurationFile = processConfig;
            var manager = typeof(System.Configuration.ConfigurationManager);
            SettingsSystem = Activator.CreateInstance(manager.Assembly.GetType("System.Configuration.ClientConfigurationSystem"), true);
            KeepSettings();

            // The exit handlers hold their own references: after a failed setup this class can no longer be read.
            string share = Share;
            Directory.CreateDirectory(share);
            AppDomain.CurrentDomain.ProcessExit += (sender, e) => Directory.Delete(share, true);
            var passPhrase = Guid.NewGuid().ToString("n");
            string configServiceUrl = "http://127.0.0.1:" + FreePort() + "/";
            CloudUrl = "http://127.0.0.1:" + FreePort() + "/";
            string cicoEndpoint = $"net.tcp://127.0.0.1:{FreePort()}/Obrotro/StorageCenter/CICOService";

            var settings = JObject.Parse(File.ReadAllText(Path.Combine(repo, "033_NetworkShareConnector", "src", "default.settings.json")));
            var sc = (JObject)settings["storage-center"];
            sc["StorageLocation"] = Path.Combine(Root, "storage");
            sc["TempData1"] = passPhrase.ProtectBase64();
            sc["TempData2"] = ZoneSecret.ProtectBase64();
            sc["ZoneId"] = "zcifs";
            sc["StorageCenterId"] = "sc-cifs";
            sc["ConfigServiceUrl"] = configServiceUrl;
            sc["PrimaryConfigServiceUrl"] = configServiceUrl;
            sc["MeldaRixUrl"] = CloudUrl;
            Write("storage-center.settings.json", settings);
            Write("network-share-connector.settings.json", new JObject
            {
                ["network-share-connector"] = new JObject
                {
                    ["IsEnabled"] = true,
                    ["IsReadEnabled"] = true,
                    ["IsWriteEnable"] = true,
                    ["WhiteList"] = "*",
                    ["TempData3"] = Convert.ToBase64String(Guid.NewGuid().ToByteArray()).ProtectBase64()
                }
            });
            Write("cico-service.settings.json", new JObject { ["cico-service"] = new JObject { ["IsEnabled"] = true } });
            // Written by the check-in/check-out service's heartbeat in a live run.
            Write("cico-service.state.json", new JObject { ["state.cico-service"] = new JObject { ["Endpoint"] = cicoEndpoint } });
            // The service account the host reads from Mono's registry (README's CIFSConfig values), in a registry of this
            // run's own: the account the tests run as, its password protected as the host expects it.
            Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
            using (var cifs = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Host.Common.Constants.CIFS_REGISTRY_SUBKEY))
            {
                cifs.SetValue(Host.Common.Constants.Domain_Value_Name, Environment.UserDomainName);
                cifs.SetValue(Host.Common.Constants.UserName_Value_Name, Environment.UserName);
                cifs.SetValue(Host.Common.Constants.Password_Value_Name, "service-account-password".ProtectBase64());
            }

            var storageCenterConfig = Encoding.UTF8.GetBytes(new JObject { ["TempData2"] = OnPremise.EncryptKeyAES(ZoneSecret, passPhrase) }.ToString());
            // The connector's binding (its external address, which cloud links to its folders carry).
            var cifsInfo = Encoding.UTF8.GetBytes(new JObject
            {
                ["cifsInfo"] = new JObject { ["Key"] = "sc-cifs", ["Value"] = new JObject { ["externalAddress"] = "https://127.0.0.1" }.ToString() }
            }.ToString());
            ConfigService.Prefixes.Add(configServiceUrl);
            ConfigService.Start();
            Task.Run(() =>
            {
                while (ConfigService.IsListening)
                {
                    var context = ConfigService.GetContext();
                    context.Response.ContentType = "application/json";
                    var answer = context.Request.Url.AbsolutePath.Contains("/api/cifsinfo/") ? cifsInfo : storageCenterConfig;
                    context.Response.OutputStream.Write(answer, 0, answer.Length);
                    context.Response.Close();
                }
            });

            var standIn = System.Diagnostics.Process.Start(new System.Diagnostics.ProcessStartInfo("dotnet",
                $"CloudApiStandIn.dll --StandIn:ZoneId=zcifs --StandIn:ZoneSecret={ZoneSecret} --StandIn:Users=alice@example.com --urls {CloudUrl.TrimEnd('/')}")
            { WorkingDirectory = Path.Combine(repo, "stubs", "CloudApiStandIn", "bin", "Debug", "net10.0"), UseShellExecute = false, RedirectStandardOutput = true });
            standIn.OutputDataReceived += (sender, e) => { };
            standIn.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
            {
                if (!standIn.HasExited)
                {
                    standIn.Kill();
                }
            };
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    Cloud("/sf/v3/Items(fotop)");
                    break;
                }
                catch (WebException)
                {
                    Thread.Sleep(200);
                }
            }

            // The host's manager, wired as 019 wires it, with the service-account sign-in (Windows LogonUser) stood in for.
            var szc = Host.Common.SzcConfiguration.GetInstance();
            var apiUtil = new Host.ApiHelpers.ApiUtil(new Host.ApiHelpers.HttpClientService(), szc);
            var fileSystem = new Host.PersistenceManager.FileSystemWrapper(szc, new ServiceAccountSignInStandIn());
            var lockInfo = new Host.PersistenceManager.LockInfoFileManager(new Host.SystemWrapper.DnsService().GetLocalIpAddress(), fileSystem, apiUtil);
            var processor = Host.BackgroundWorkers.FileProcessor.GetFileProcessor(lockInfo, apiUtil);
            var list = new Host.CicoCache.CicoList(szc, apiUtil, null, lockInfo, new Host.SystemWrapper.DnsService());
            // The host's service (CICOHostService) works through this instance of the manager.
            Host.CicoManager.GetInstance(apiUtil, list, new Host.FileLock.LockedData(list), processor, lockInfo, new Host.SystemWrapper.DnsService(), szc, fileSystem);
            CicoHost = new ServiceHost(typeof(Host.CICOHostService), new Uri(cicoEndpoint));
            CicoHost.AddServiceEndpoint(typeof(Host.ICICOHostService), new NetTcpBinding(SecurityMode.None), "");
            CicoHost.Open();
        }

        /// <summary>A file on the share with some content.</summary>
        public static string NewFile(string name = "doc.txt")
        {
            var dir = Share + "\\" + Guid.NewGuid().ToString("n");
            Directory.CreateDirectory(dir);
            var path = dir + "\\" + name;
            File.WriteAllText(path, "content");
            return path;
        }

        /// <summary>The folder of a share path (UNC separators).</summary>
        public static string FolderOf(string path) => path.Substring(0, path.LastIndexOf('\\'));

        /// <summary>The id the site gives a share path (its encrypted form).</summary>
        public static string IdOf(string path)
        {
            Enter("http://localhost/cifs/", null);
            return MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util.FileUtility.GetEncryptedPath(path).StreamID;
        }

        /// <summary>
        /// A signed-in caller's session: the cookie value under which the site's cache holds the caller's principal, as
        /// SetSessionCookieAttribute leaves it after IIS's Windows sign-in (a Windows account token exists only on Windows;
        /// the principal here carries the account name, so the site's impersonation runs as the process account).
        /// </summary>
        public static string SignIn()
        {
            // Outside a request, as the site's cache is reached from the sign-in (with a request, Mono reads the cache
            // settings from the web application's configuration, which a test process has none of).
            System.Runtime.Remoting.Messaging.CallContext.FreeNamedDataSlot("c");
            var token = Guid.NewGuid().ToString("n");
            var principal = new GenericPrincipal(new GenericIdentity(WindowsIdentity.GetCurrent().Name, "Negotiate"), new string[0]);
            System.Web.HttpRuntime.Cache[token] = new SessionCookieAttribute(principal, "zu-alice") { DangerousRefAdded = true };
            return token;
        }

        /// <summary>
        /// The site's Web API pipeline as Application_Start builds it, served in memory, with HttpContext.Current set for
        /// the request as the ASP.NET host sets it; session: the caller's session cookie (none: an anonymous caller).
        /// </summary>
        public static Task<HttpResponseMessage> Send(HttpMethod method, string url, string session, HttpContent content = null, IDictionary<string, string> cookies = null)
        {
            Enter(url, session, cookies);
            var config = new HttpConfiguration(new HttpRouteCollection("/cifs"));
            config.MessageHandlers.Add(new CorsHandler());
            config.MessageHandlers.Add(new MethodOverrideHandler());
            WebApiConfig.Register(config);
            var message = new HttpRequestMessage(method, url) { Content = content };
            message.SetRequestContext(new HostRequestContext { Configuration = config });
            return new HttpMessageInvoker(new HttpServer(config)).SendAsync(message, CancellationToken.None);
        }

        /// <summary>HttpContext.Current for a request to url, with the session cookie if any.</summary>
        private static void Enter(string url, string session, IDictionary<string, string> cookies = null)
        {
            System.Runtime.Remoting.Messaging.CallContext.FreeNamedDataSlot("c");
            var uri = new Uri(url);
            var request = new System.Web.HttpRequest("", uri.GetLeftPart(UriPartial.Path), uri.Query.TrimStart('?'));
            if (session != null)
            {
                request.Cookies.Add(new System.Web.HttpCookie("CIFSConnector_AuthId", session));
            }
            foreach (var cookie in cookies ?? new Dictionary<string, string>())
            {
                request.Cookies.Add(new System.Web.HttpCookie(cookie.Key, cookie.Value));
            }
            var context = new System.Web.HttpContext(request, new System.Web.HttpResponse(new StringWriter()));
            context.User = new GenericPrincipal(new GenericIdentity(""), new string[0]);
            Thread.CurrentPrincipal = context.User;
            // Mono keeps HttpContext.Current in the call context under "c"; in the logical one it follows the request across
            // the site's awaits, as the ASP.NET host keeps it for the request.
            System.Runtime.Remoting.Messaging.CallContext.LogicalSetData("c", context);
            KeepSettings();
        }

        /// <summary>A GET straight to the cloud stand-in, zone-signed (zoneid and h over the path and query).</summary>
        public static JToken Cloud(string pathAndQuery)
        {
            string signed = pathAndQuery + (pathAndQuery.Contains("?") ? "&" : "?") + "zoneid=zcifs";
            using (var hmac = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(ZoneSecret)))
            {
                signed += "&h=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))));
            }
            using (var client = new WebClient())
            {
                return JToken.Parse(client.DownloadString(CloudUrl.TrimEnd('/') + signed));
            }
        }

        /// <summary>Puts the process's configuration system (the site's Web.config) back where System.Web took it over.</summary>
        public static void KeepSettings()
        {
            var manager = typeof(System.Configuration.ConfigurationManager);
            if (manager.GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static)?.GetValue(null) != SettingsSystem)
            {
                manager.GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { SettingsSystem });
            }
        }

        private static void Write(string file, JObject settings) =>
            File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, file), settings.ToString());

        private static int FreePort() => FreePorts.Next();

        /// <summary>The request context as ASP.NET's host gives it: the principal is the HttpContext's user.</summary>
        private sealed class HostRequestContext : System.Web.Http.Controllers.HttpRequestContext
        {
            public override IPrincipal Principal
            {
                get => System.Web.HttpContext.Current.User;
                set => System.Web.HttpContext.Current.User = value;
            }
        }

        /// <summary>
        /// Stands in for the host's service-account sign-in (advapi32 LogonUser) and impersonation, which need Windows:
        /// the service account is the account the tests run as.
        /// </summary>
        private sealed class ServiceAccountSignInStandIn : Host.Common.IWinIdentityUtil
        {
            public WindowsIdentity GetServiceAccountIdentity() => WindowsIdentity.GetCurrent();
            public bool IsWindowsIdentityValid(WindowsIdentity windowsIdentity) => windowsIdentity != null;
            public IDisposable ImpersonateServiceAccount() => new NoImpersonation();

            private sealed class NoImpersonation : IDisposable
            {
                public void Dispose()
                {
                }
            }
        }
    }
}
