using System;
using System.Diagnostics;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.IO;
using System.Net;
using System.Text;
using System.Threading.Tasks;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Newtonsoft.Json.Linq;

namespace MeldaRix.Storage.Wopi.Tests
{
    /// <summary>
    /// A zone on this machine for the site: the storage center's settings in a temporary configs folder; a local config
    /// service giving the zone secret (encrypted under the pass phrase), the file-preview urls and Office Online's
    /// discovery XML; the cloud-API stand-in on HTTPS, reached as https://acme.meldarix.test/ through the proxy the
    /// settings name (the control-plane policy wants a trusted DNS name on the default port).
    /// </summary>
    public static class WopiRig
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "wopi-site-" + Guid.NewGuid().ToString("n"));
        public static readonly string ZoneId = "zwopi1";
        public static readonly string ZoneSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
        private static readonly HttpListener ConfigService = new HttpListener();
        private static readonly object SettingsSystem;
        private static readonly Process StandIn;
        private static readonly ProxyFront Front;
        public const string MeldaRixUrl = "https://acme.meldarix.test/";

        static WopiRig()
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
            var repo = Path.GetDirectoryName(typeof(WopiRig).Assembly.Location);
            while (!File.Exists(Path.Combine(repo, "Backend.sln")))
            {
                repo = Path.GetDirectoryName(repo);
            }
            string configServiceUrl = "http://127.0.0.1:" + FreePort() + "/";
            int cloudPort = FreePort();
            string cloudUrl = "https://127.0.0.1:" + cloudPort;
            Front = new ProxyFront(cloudPort);

            // The site's own defaults (beside it in its folder), with this machine's values.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(repo, "021_MeldaRixStorageWopi", "src", "default.settings.json")));
            var sc = (JObject)settings["storage-center"];
            sc["StorageLocation"] = storage;
            sc["TempData1"] = passPhrase.ProtectBase64();
            sc["ZoneId"] = ZoneId;
            sc["StorageCenterId"] = "sc-wopi";
            sc["ConfigServiceUrl"] = configServiceUrl;
            sc["PrimaryConfigServiceUrl"] = configServiceUrl;
            sc["TrustedTLDs"] = "meldarix.test";
            sc["Proxy"] = new JObject { ["IsEnabled"] = true, ["Address"] = "127.0.0.1", ["Port"] = Front.Port, ["BypassOnLocal"] = true };
            File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());

            // One answer serves both requests the site makes: StorageCenterConfig (TempData2) and FilePreviewsConfig.
            var config = Encoding.UTF8.GetBytes(new JObject
            {
                ["ZoneID"] = ZoneId,
                ["StorageLocation"] = storage,
                ["TempData2"] = OnPremise.EncryptKeyAES(ZoneSecret, passPhrase),
                ["owaUrl"] = configServiceUrl.TrimEnd('/'),
                ["wopiUrl"] = "http://localhost/WopiServer"
            }.ToString());
            var discovery = Encoding.UTF8.GetBytes(
                "<wopi-discovery><net-zone name=\"external-https\"><app name=\"Word\">" +
                "<action name=\"view\" ext=\"docx\" urlsrc=\"https://oos.meldarix.localhost/wv/wordviewerframe.aspx?&lt;ui=UI_LLCC&amp;&gt;\"/>" +
                "</app></net-zone></wopi-discovery>");
            ConfigService.Prefixes.Add(configServiceUrl);
            ConfigService.Start();
            Task.Run(() =>
            {
                while (ConfigService.IsListening)
                {
                    var context = ConfigService.GetContext();
                    var body = context.Request.Url.AbsolutePath.EndsWith("/hosting/discovery") ? discovery : config;
                    context.Response.ContentType = body == discovery ? "text/xml" : "application/json";
                    context.Response.OutputStream.Write(body, 0, body.Length);
                    context.Response.Close();
                }
            });

            // The stand-in serves HTTPS with a throw-away certificate for the cloud's name, the only one trusted.
            Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {Root}/cert.key -out {Root}/cert.pem -days 1 -subj /CN=acme.meldarix.test -addext subjectAltName=DNS:acme.meldarix.test");
            Run("openssl", $"pkcs12 -export -out {Root}/cert.pfx -inkey {Root}/cert.key -in {Root}/cert.pem -passout pass:rig");
            Run("openssl", $"x509 -in {Root}/cert.pem -outform der -out {Root}/cert.der");
            string hash = new X509Certificate2(Path.Combine(Root, "cert.der")).GetCertHashString();
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                certificate != null && certificate.GetCertHashString() == hash;
            var standIn = Path.Combine(repo, "stubs", "CloudApiStandIn", "bin", "Debug", "net10.0");
            StandIn = Process.Start(new ProcessStartInfo("dotnet",
                $"CloudApiStandIn.dll --StandIn:ZoneId={ZoneId} --StandIn:ZoneSecret={ZoneSecret} --Kestrel:Endpoints:Https:Url={cloudUrl} " +
                $"--Kestrel:Endpoints:Https:Certificate:Path={Root}/cert.pfx --Kestrel:Endpoints:Https:Certificate:Password=rig")
            { WorkingDirectory = standIn, UseShellExecute = false, RedirectStandardOutput = true });
            StandIn.OutputDataReceived += (sender, e) => { };
            StandIn.BeginOutputReadLine();
            AppDomain.CurrentDomain.ProcessExit += (sender, e) =>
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
                    Cloud("GET", "/sf/v3/Items(fotop)", null);
                    break;
                }
                catch (WebException)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
            // The zone's WOPI server, as the configuration service posts it to the cloud once the zone is made.
            Cloud("POST", "/sf/v3/Zones(" + ZoneId + ")/Metadata", Encoding.UTF8.GetBytes("[{\"Name\":\"Wopi-Url\",\"Value\":\"https://wopi.meldarix.test/WopiServer\"}]"));
        }

        /// <summary>Uploads a file into the stand-in's root folder, as a user's upload leaves it; gives its id.</summary>
        public static string SeedFile(string name, byte[] content)
        {
            var spec = Cloud("POST", "/sf/v3/Items(fotop)/Upload", Encoding.UTF8.GetBytes(new JObject { ["FileName"] = name }.ToString()));
            var chunk = new Uri((string)spec["ChunkUri"]);
            return (string)Cloud("POST", chunk.PathAndQuery, content)[0]["Id"];
        }

        /// <summary>The access token the cloud's WOPI bootstrapper hands out for the item.</summary>
        public static string TokenFromCloud(string itemId) =>
            (string)Cloud("POST", "/sf/v3/WopiEcosystem/wopibootstrapper", new byte[0], "X-WOPI-EcosystemOperation: GET_NEW_ACCESS_TOKEN", "X-WOPI-WopiSrc: " + itemId)
                ["BootStrapAccessTokenInfo"]["AccessTokenInfo"]["AccessToken"];

        /// <summary>
        /// A request to the stand-in as the site sends it, to the cloud's name through the proxy, zone-signed for the
        /// user u1 (zoneid, zuid and h over the path and query).
        /// </summary>
        public static JToken Cloud(string method, string pathAndQuery, byte[] body, params string[] headers)
        {
            string signed = pathAndQuery + (pathAndQuery.Contains("?") ? "&" : "?") + "zoneid=" + ZoneId + "&zuid=u1";
            using (var hmac = new HMACSHA256(Convert.FromBase64String(ZoneSecret)))
            {
                signed += "&h=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))));
            }
            using (var client = new WebClient { Proxy = new WebProxy("127.0.0.1", Front.Port) })
            {
                foreach (string header in headers)
                {
                    client.Headers.Add(header);
                }
                string url = MeldaRixUrl.TrimEnd('/') + signed;
                return JToken.Parse(body == null ? client.DownloadString(url) : Encoding.UTF8.GetString(client.UploadData(url, method, body)));
            }
        }

        private static void Run(string file, string arguments)
        {
            using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true }))
            {
                process.StandardError.ReadToEnd();
                process.WaitForExit();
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

        /// <summary>A full access token for the given info, made by the WOPI code's generator (with the zone's secret).</summary>
        public static string Token(object info) =>
            new AccessTokenGeneratorFactory(new Config { BotZoneSecret = ZoneSecret }).Create().GenerateFullToken(info);

        private static int FreePort() => FreePorts.Next();
    }
}
