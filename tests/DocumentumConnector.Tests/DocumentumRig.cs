using System;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using DocumentumConnector.Util;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Newtonsoft.Json.Linq;

namespace DocumentumConnector.Tests
{
    /// <summary>
    /// The site's surroundings on this machine: zone settings in a temporary configs folder, a local config service that
    /// says the Documentum connector is enabled, and the Documentum repository stand-in over a temporary folder holding
    /// repository "repo1" with cabinet "Alice".
    /// </summary>
    public static class DocumentumRig
    {
        public static readonly string Root = Path.Combine(Path.GetTempPath(), "documentum-connector-" + Guid.NewGuid().ToString("n"));
        public static readonly string Repository = Path.Combine(Root, "repository");
        public static readonly string Cabinet = Path.Combine(Repository, "repo1", "Alice");
        public static readonly string DocumentumUrl;
        private static readonly HttpListener ConfigService = new HttpListener();
        private static readonly Process StandIn;
        public static readonly string SiteFolder;
        public static readonly string Repo;
        private static object SettingsSystem;

        static DocumentumRig()
        {
            // The process stands where the host puts the site: its application path is a folder holding the site's
            // Web.config, as /documentum, so System.Web reads the site's settings.
            var repo = Path.GetDirectoryName(typeof(DocumentumRig).Assembly.Location);
            while (!File.Exists(Path.Combine(repo, "Backend.sln")))
            {
                repo = Path.GetDirectoryName(repo);
            }
            Repo = repo;
            SiteFolder = Path.Combine(Root, "site");
            Directory.CreateDirectory(SiteFolder);
            File.Copy(Path.Combine(repo, "020_DocumentumConnector", "src", "Web.config"), Path.Combine(SiteFolder, "Web.config"));
            AppDomain.CurrentDomain.SetData(".appPath", SiteFolder + Path.DirectorySeparatorChar);
            AppDomain.CurrentDomain.SetData(".appVPath", "/documentum");
            // The process reads the site's Web.config as its configuration file (appSettings through ConfigurationManager).
            // Mono's System.Web takes the configuration system over on first use and then reads no appSettings outside
            // a hosted site; the process's own one is put back (KeepAppSettings).
            var setup = (AppDomainSetup)typeof(AppDomain).GetProperty("SetupInformationNoCopy", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(AppDomain.CurrentDomain);
            setup.ConfigurationFile = Path.Combine(SiteFolder, "Web.config");
            SetAppSetting("tempDir", Path.Combine(Root, "temp") + Path.DirectorySeparatorChar);
            System.Web.HttpUtility.UrlEncode(string.Empty);
            KeepAppSettings();
            CommonAppFolders.SetRoot(Root);
            Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
            Directory.CreateDirectory(Cabinet);
            string configServiceUrl = "http://127.0.0.1:" + FreePort() + "/";
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(repo, "020_DocumentumConnector", "src", "default.settings.json")));
            var sc = (JObject)settings["storage-center"];
            sc["StorageLocation"] = Path.Combine(Root, "storage");
            sc["TempData1"] = Guid.NewGuid().ToString("n").ProtectBase64();
            sc["ZoneId"] = "zdocumentum1";
            sc["StorageCenterId"] = "sc-documentum";
            sc["ConfigServiceUrl"] = configServiceUrl;
            sc["PrimaryConfigServiceUrl"] = configServiceUrl;
            File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());

            var storageCenterConfig = Encoding.UTF8.GetBytes(new JObject { ["ZoneID"] = "zdocumentum1", ["DocumentumEnabled"] = "true" }.ToString());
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

            DocumentumUrl = "http://127.0.0.1:" + FreePort();
            StandIn = Process.Start(new ProcessStartInfo("dotnet", $"DocumentumStandIn.dll --root \"{Repository}\" --urls {DocumentumUrl}")
            {
                WorkingDirectory = Path.Combine(repo, "stubs", "DocumentumStandIn", "bin", "Debug", "net10.0"),
                UseShellExecute = false,
                RedirectStandardOutput = true,
            });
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
                    using (var client = new WebClient { Credentials = new NetworkCredential("alice", "secret") })
                    {
                        client.DownloadString(DocumentumUrl + "/dctm-rest/services");
                    }
                    break;
                }
                catch (WebException)
                {
                    System.Threading.Thread.Sleep(200);
                }
            }
        }

        /// <summary>The connector's item id of a cabinet, folder or document of repo1 at a path under the repository.</summary>
        public static string ItemId(string type, string relativePath)
        {
            string prefix = type == "Cabinet" ? "0c" : type == "Folder" ? "0b" : "09";
            string hex = BitConverter.ToString(Encoding.UTF8.GetBytes(relativePath)).Replace("-", "").ToLowerInvariant();
            string collection = type == "Cabinet" ? "cabinets" : type == "Folder" ? "folders" : "documents";
            return DocumentumUtility.GetIdFromName($"{DocumentumUrl}/dctm-rest/repositories/repo1/{collection}/{prefix}{hex}|{type}");
        }

        /// <summary>Puts the process's configuration system back where System.Web took it over.</summary>
        public static void KeepAppSettings()
        {
            var manager = typeof(ConfigurationManager);
            if (manager.GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) != SettingsSystem)
            {
                manager.GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { SettingsSystem });
            }
        }

        /// <summary>Sets an appSettings value of the site's Web.config and reads the configuration again.</summary>
        public static void SetAppSetting(string key, string value)
        {
            var file = Path.Combine(SiteFolder, "Web.config");
            var xml = System.Xml.Linq.XDocument.Load(file);
            var settings = xml.Root.Element("appSettings");
            var entry = System.Linq.Enumerable.FirstOrDefault(settings.Elements("add"), e => (string)e.Attribute("key") == key);
            if (entry == null)
            {
                settings.Add(entry = new System.Xml.Linq.XElement("add", new System.Xml.Linq.XAttribute("key", key)));
            }
            entry.SetAttributeValue("value", value);
            xml.Save(file);
            var clientSystem = typeof(ConfigurationManager).Assembly.GetType("System.Configuration.ClientConfigurationSystem");
            SettingsSystem = Activator.CreateInstance(clientSystem, true);
            KeepAppSettings();
        }

        private static int FreePort() => FreePorts.Next();
    }
}
