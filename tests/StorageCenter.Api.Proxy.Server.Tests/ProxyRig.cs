using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Newtonsoft.Json.Linq;

namespace StorageCenter.Api.Proxy.Server.Tests
{
    /// <summary>
    /// A zone on this machine for the site: settings in a temporary configs folder, the metadata key (SCData4) in the
    /// storage location's keys file under the pass phrase, a local config service giving the zone secret, the cloud-API
    /// stand-in on HTTPS (the site's API requests are HTTPS), and a signed-in session as the site's cookie cache holds it.
    /// </summary>
    public static class ProxyRig
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "proxy-service-" + Guid.NewGuid().ToString("n"));
        public static readonly string ZoneId = "zproxy1";
        public static readonly string ZoneSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        public static readonly string MetaKey;
        public static readonly string CloudUrl;
        /// <summary>The stand-in's certificate, trusted by the site's requests.</summary>
        public static readonly string CertificateHash;
        public const string ZoneUserId = "zu1234";
        private static readonly HttpListener ConfigService = new HttpListener();
        private static readonly Process StandIn;

        private static readonly object SettingsSystem;

        static ProxyRig()
        {
            // Mono's System.Web takes the configuration system over on its first use and then fails to read appSettings
            // outside a hosted site; the process's own one is kept and put back (KeepAppSettings).
            SettingsSystem = typeof(System.Configuration.ConfigurationManager).GetProperty("ConfigurationSystem", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            System.Web.HttpUtility.UrlEncode(string.Empty);
            KeepAppSettings();
            CommonAppFolders.SetRoot(Root);
            Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
            var storage = Path.Combine(Root, "storage");
            Directory.CreateDirectory(storage);
            var passPhrase = Guid.NewGuid().ToString("n");
            var repo = Path.GetDirectoryName(typeof(ProxyRig).Assembly.Location);
            while (!File.Exists(Path.Combine(repo, "Backend.sln")))
            {
                repo = Path.GetDirectoryName(repo);
            }
            CloudUrl = "https://127.0.0.1:" + FreePort() + "/";
            string configServiceUrl = "http://127.0.0.1:" + FreePort() + "/";

            // The storage-center defaults of the site's own settings file, with this zone's values.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(repo, "010_StorageCenterApiProxyServer", "src", "default.settings.json")));
            var sc = (JObject)settings["storage-center"];
            sc["StorageLocation"] = storage;
            sc["TempData1"] = passPhrase.ProtectBase64();
            sc["ZoneId"] = ZoneId;
            sc["StorageCenterId"] = "sc-proxy";
            sc["MeldaRixUrl"] = CloudUrl;
            sc["ConfigServiceUrl"] = configServiceUrl;
            sc["PrimaryConfigServiceUrl"] = configServiceUrl;
            File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());
            MetaKey = OnPremise.CreateEncryptionKey();
            OnPremise.StoreKeyOnDisk("SCData4", OnPremise.EncryptKeyAES(MetaKey, passPhrase), storage, "SCKeys.txt");

            var storageCenterConfig = Encoding.UTF8.GetBytes(new JObject
            {
                ["MeldaRixUrl"] = CloudUrl,
                ["ZoneID"] = ZoneId,
                ["StorageLocation"] = storage,
                ["TempData2"] = OnPremise.EncryptKeyAES(ZoneSecret, passPhrase)
            }.ToString());
            ConfigService.Prefixes.Add(configServiceUrl);
            ConfigService.Start();
            Task.Run(() =>
            {
                while (ConfigService.IsListening)
                {
                    var context = ConfigService.GetContext();
                    context.Response.ContentType = "application/json";
                    context.Response.OutputStream.Write(storageCenterConfig, 0, storageCenterConfig.Length);
                    context.Response.Close();
                }
            });

            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {Root}/cert.key -out {Root}/cert.pem -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1");
            Run("openssl", $"pkcs12 -export -out {Root}/cert.pfx -inkey {Root}/cert.key -in {Root}/cert.pem -passout pass:rig");
            Run("openssl", $"x509 -in {Root}/cert.pem -outform der -out {Root}/cert.der");
            string hash = CertificateHash = new X509Certificate2(Path.Combine(Root, "cert.der")).GetCertHashString();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || (certificate != null && certificate.GetCertHashString() == hash);

            var standIn = Path.Combine(repo, "stubs", "CloudApiStandIn", "bin", "Debug", "net10.0");
            StandIn = Process.Start(new ProcessStartInfo("dotnet",
                $"CloudApiStandIn.dll --StandIn:ZoneId={ZoneId} --StandIn:ZoneSecret={ZoneSecret} --Kestrel:Endpoints:Https:Url={CloudUrl.TrimEnd('/')} " +
                $"--Kestrel:Endpoints:Https:Certificate:Path={Root}/cert.pfx --Kestrel:Endpoints:Https:Certificate:Password=rig")
            { WorkingDirectory = standIn, UseShellExecute = false, RedirectStandardOutput = true });
            StandIn.OutputDataReceived += (s, e) => { };
            StandIn.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (s, e) =>
            {
                if (!StandIn.HasExited)
                {
                    StandIn.Kill();
                }
            };
            for (int i = 0; i < 100; i++)
            {
                try
                {
                    Cloud("GET", "/sf/v3/Items(fotop)");
                    break;
                }
                catch (WebException)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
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

        /// <summary>A signed-in user's session: the cookie value the site finds in its cache.</summary>
        public static string SignIn()
        {
            var token = Guid.NewGuid().ToString("n");
            var principal = new GenericPrincipal(new GenericIdentity("DOMAIN\\alice", "Negotiate"), new string[0]);
            System.Web.HttpRuntime.Cache[token] = new SessionCookieAttribute(principal, ZoneUserId);
            System.Threading.Thread.CurrentPrincipal = principal;
            return token;
        }

        /// <summary>A request straight to the stand-in, zone-signed (zoneid and h over the path and query).</summary>
        public static JToken Cloud(string method, string pathAndQuery)
        {
            string signed = pathAndQuery + (pathAndQuery.Contains("?") ? "&" : "?") + "zoneid=" + ZoneId;
            using (var hmac = new HMACSHA256(Convert.FromBase64String(ZoneSecret)))
            {
                signed += "&h=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))));
            }
            using (var client = new WebClient())
            {
                return JToken.Parse(client.DownloadString(CloudUrl.TrimEnd('/') + signed));
            }
        }

        private static int FreePort() => FreePorts.Next();

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
            }
        }
    }
}
