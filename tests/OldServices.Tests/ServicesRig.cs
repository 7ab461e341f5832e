using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OldServices.Tests;

/// <summary>
/// What the old services run against, started for the tests: the cloud-API stand-in (HTTP, and HTTPS for the
/// recovery notices) and the StorageCenter site (011, its queue service) as their own processes, a minimal local
/// config service handing out the zone secret (as the site's own tests do), and c-icap (tests/icap/start-icap.sh).
/// The services' settings go to a temporary common folder (configs/*.settings.json) and their appSettings are set
/// in this process's configuration.
/// </summary>
public sealed class ServicesRig : IDisposable
{
    public const string ZoneId = "zn-oldtest";
    public const string StorageCenterId = "sc-oldtest";
    public const int IcapPort = 13471;

    /// <summary>Marks this run's queue items: a queue service shared with other runs keeps the items they left.</summary>
    public static string RunId { get; } = Guid.NewGuid().ToString("n").Substring(0, 8);

    public static string Root { get; } = Path.Combine(Path.GetTempPath(), "old-services-" + Guid.NewGuid().ToString("n"));
    public static string StorageLocation => Path.Combine(Root, "storage");

    /// <summary>
    /// The library fixes its settings paths when its classes are first initialized, which Mono may do as soon as it
    /// compiles a method naming them; so the whole test run gets its root when the module loads, and its own Mono
    /// registry (the machine's is shared with every Mono program running here).
    /// </summary>
    [System.Runtime.CompilerServices.ModuleInitializer]
    internal static void SetRoot()
    {
        CommonAppFolders.SetRoot(Root);
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
    }

    public string ZoneSecret { get; } = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
    public string CloudUrl { get; private set; }
    public int CloudHttpsPort { get; private set; }
    public string QueueServiceUrl { get; private set; }
    public string UserId { get; private set; }

    /// <summary>What the local config service answers for every request (a test may add fields while it runs).</summary>
    public JObject ConfigAnswer { get; private set; }

    /// <summary>While set, the local config service answers 503 (a config service that is down or restarting).</summary>
    public bool ConfigServiceDown { get; set; }

    private readonly string _repo;
    private const string PassPhrase = "old-services-pass-phrase";
    private string _certificateHash;
    private string _siteUrl;
    private int _configPort;
    private readonly List<Process> _processes = new List<Process>();
    private readonly HttpListener _configService = new HttpListener();

    public ServicesRig()
    {
        _repo = Path.GetDirectoryName(typeof(ServicesRig).Assembly.Location);
        while (!File.Exists(Path.Combine(_repo, "Backend.sln")))
        {
            _repo = Path.GetDirectoryName(_repo);
        }

        try
        {
            WriteSettings();
            Start();
        }
        catch
        {
            // xunit disposes only a fixture it could build: what the rig started stops here when its setup fails.
            Dispose();
            throw;
        }
    }

    /// <summary>
    /// Apart from the constructor and before Start: Mono runs the type initializers of the library classes a method
    /// names when it compiles the method, and the library reads its settings files when first initialized.
    /// </summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void WriteSettings()
    {
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        Directory.CreateDirectory(Path.Combine(StorageLocation, "Queue"));
        int cloudPort = FreePort(), sitePort = FreePort();
        _configPort = FreePort();
        CloudHttpsPort = FreePort();
        CloudUrl = "http://127.0.0.1:" + cloudPort + "/";
        _siteUrl = "http://127.0.0.1:" + sitePort + "/";
        QueueServiceUrl = _siteUrl + "rest/queue.aspx";
        string configServiceUrl = "http://127.0.0.1:" + _configPort + "/";

        // The defaults the services ship beside themselves (not found beside Mono's test runner), then this machine's values.
        var storageCenter = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(_repo, "027_S3UploaderService", "default.settings.json")))["storage-center"];
        storageCenter["StorageLocation"] = StorageLocation;
        storageCenter["StorageCenterId"] = StorageCenterId;
        storageCenter["ZoneId"] = ZoneId;
        storageCenter["QueueServiceUrl"] = QueueServiceUrl;
        storageCenter["MeldaRixUrl"] = CloudUrl;
        storageCenter["ConfigServiceUrl"] = configServiceUrl;
        storageCenter["PrimaryConfigServiceUrl"] = configServiceUrl;
        var settings = new JObject { ["storage-center"] = storageCenter };
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "common.settings.json"), settings.ToString());
        settings["storage-center"]["TempData1"] = PassPhrase.ProtectBase64();
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());

        // The services' appSettings, in this process's configuration (the test runner's). Mono's System.Web takes the
        // configuration system over on its first use (HttpUtility, HttpRuntime) and then reads the runner's file; so it
        // is made to do that now, and the configuration with these values is put back.
        var system = typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var configuration = (System.Configuration.Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system);
        foreach (var setting in new Dictionary<string, string>
        {
            ["QueueApiUri"] = QueueServiceUrl,
            ["AVEnabled"] = "true",
            ["IcapRespmodUri"] = "icap://127.0.0.1:" + IcapPort + "/avscan",
            ["ScanIntervalSeconds"] = "1",
            ["DeleteTimerInterval"] = "00:00:01",
            ["BatchSize"] = "10",
            ["HeartBeat-Interval"] = "60",
            ["Recovery-Interval"] = "1"
        })
        {
            configuration.AppSettings.Settings.Add(setting.Key, setting.Value);
        }
        System.Web.HttpUtility.UrlEncode(string.Empty);
        GC.KeepAlive(System.Web.HttpRuntime.Cache);
        _settingsSystem = system;
        KeepAppSettings();
    }

    private static object _settingsSystem;

    /// <summary>Puts the configuration with the services' appSettings back where System.Web took it over again.</summary>
    public static void KeepAppSettings()
    {
        if (typeof(ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null) != _settingsSystem)
        {
            typeof(ConfigurationManager).GetMethod("ChangeConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).Invoke(null, new[] { _settingsSystem });
        }
    }

    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
        string configServiceUrl = "http://127.0.0.1:" + _configPort + "/";
        ConfigAnswer = new JObject
        {
            ["MeldaRixUrl"] = CloudUrl,
            ["ZoneID"] = ZoneId,
            ["StorageLocation"] = StorageLocation,
            ["TempData2"] = OnPremise.EncryptKeyAES(ZoneSecret, PassPhrase)
        };
        _configService.Prefixes.Add(configServiceUrl);
        _configService.Start();
        _configService.BeginGetContext(AnswerConfigRequest, null);

        // The stand-in answers the recovery notices on HTTPS too, with a certificate made here.
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {Root}/cert.key -out {Root}/cert.pem -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1");
        Run("openssl", $"pkcs12 -export -out {Root}/cert.pfx -inkey {Root}/cert.key -in {Root}/cert.pem -passout pass:rig");
        Run("openssl", $"x509 -in {Root}/cert.pem -outform der -out {Root}/cert.der");
        _certificateHash = new X509Certificate2(Path.Combine(Root, "cert.der")).GetCertHashString();
        Start(Path.Combine(_repo, "stubs", "CloudApiStandIn", "bin", "Debug", "net10.0"), "CloudApiStandIn.dll",
            $"--StandIn:ZoneId={ZoneId} --StandIn:ZoneSecret={ZoneSecret} --Kestrel:Endpoints:Http:Url={CloudUrl} " +
            $"--Kestrel:Endpoints:Https:Url=https://127.0.0.1:{CloudHttpsPort} --Kestrel:Endpoints:Https:Certificate:Path={Root}/cert.pfx --Kestrel:Endpoints:Https:Certificate:Password=rig");

        // The site runs from a copy that carries its own defaults (its storage location under this rig's root).
        string site = Path.Combine(Root, "site");
        CopyFolder(Path.Combine(_repo, "011_MeldaRixStorageCenterWebStorageC", "bin", "Debug", "net10.0"), site);
        var siteSettings = JObject.Parse(File.ReadAllText(Path.Combine(site, "default.settings.json")));
        siteSettings["storage-center"]["StorageLocation"] = Path.Combine(Root, "site-storage");
        Directory.CreateDirectory(Path.Combine(Root, "site-storage", "Queue"));
        File.WriteAllText(Path.Combine(site, "default.settings.json"), siteSettings.ToString());
        Start(site, "MeldaRix.StorageCenter.Web.StorageCenter.dll", "--urls " + _siteUrl);

        Run("bash", Path.Combine(_repo, "tests", "icap", "start-icap.sh") + " " + IcapPort);

        // Waits on the starts themselves: until both answer, or one of them has exited (a loaded machine may take minutes).
        WaitFor(() => _processes.Any(p => p.HasExited) || Answers(QueueServiceUrl + "?op=list&fmt=json") && Answers(CloudUrl + "sf/v3/Items"),
            "the stand-in and the site did not start", 300);
        Assert.False(_processes.Any(p => p.HasExited), "the stand-in or the site exited at its start");
        UserId = (string)Cloud("POST", "/sf/v3/Users", new JObject { ["Email"] = "old.services@example.com" })["Id"];

        // Trusts the stand-in's certificate (and only it) for the recovery notices.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            errors == System.Net.Security.SslPolicyErrors.None || (certificate != null && certificate.GetCertHashString() == _certificateHash);
    }

    private void AnswerConfigRequest(IAsyncResult result)
    {
        if (!_configService.IsListening)
        {
            return;
        }
        var context = _configService.EndGetContext(result);
        _configService.BeginGetContext(AnswerConfigRequest, null);
        if (ConfigServiceDown)
        {
            context.Response.StatusCode = 503;
            context.Response.Close();
            return;
        }
        var body = Encoding.UTF8.GetBytes(ConfigAnswer.ToString());
        context.Response.ContentType = "application/json";
        context.Response.OutputStream.Write(body, 0, body.Length);
        context.Response.Close();
    }

    /// <summary>A request to the stand-in, zone-signed as the on-premises side signs them (zoneid and h over the path and query).</summary>
    public JToken Cloud(string method, string pathAndQuery, JToken body = null, byte[] content = null)
    {
        string signed = pathAndQuery + (pathAndQuery.Contains("?") ? "&" : "?") + "zoneid=" + ZoneId;
        using (var hmac = new HMACSHA256(Convert.FromBase64String(ZoneSecret)))
        {
            signed += "&h=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))));
        }
        using (var client = new WebClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            string url = CloudUrl.TrimEnd('/') + signed;
            string reply = method == "GET" ? client.DownloadString(url)
                : Encoding.UTF8.GetString(client.UploadData(url, method, content ?? Encoding.UTF8.GetBytes(body?.ToString() ?? string.Empty)));
            return string.IsNullOrEmpty(reply) ? null : JToken.Parse(reply);
        }
    }

    /// <summary>A file of the rig's user in the cloud (the stand-in's upload); returns its item id.</summary>
    public string Upload(string fileName, string content)
    {
        var spec = Cloud("POST", "/sf/v3/Items(fotop)/Upload?zuid=" + UserId, new JObject { ["FileName"] = fileName });
        string chunk = new Uri((string)spec["ChunkUri"]).PathAndQuery;
        return (string)Cloud("POST", chunk + (chunk.Contains("?") ? "&" : "?") + "zuid=" + UserId, content: Encoding.UTF8.GetBytes(content))[0]["Id"];
    }

    public JObject Queue(string op, params string[] form)
    {
        var values = new System.Collections.Specialized.NameValueCollection();
        for (int i = 0; i < form.Length; i += 2)
        {
            values.Add(form[i], form[i + 1]);
        }
        using (var client = new WebClient())
        {
            return JObject.Parse(Encoding.UTF8.GetString(client.UploadValues(QueueServiceUrl + "?op=" + op + "&fmt=json", values)));
        }
    }

    public void CreateQueue(string qid, string operation) => Queue("create", "qid", qid, "name", operation, "operation", operation);

    public void CreateItem(string qid, string itemId, string operation, string blob, string userId = "")
    {
        var created = Queue("createqitem", "qid", qid, "itemID", itemId, "Operation", operation, "CreateTimeStamp", DateTime.UtcNow.Ticks.ToString(),
            "ErrorCode", "0", "UserID", userId, "ItemBlob", blob);
        Assert.False((bool)created["error"], created.ToString());
    }

    public List<string> ItemIds(string qid)
    {
        using (var client = new WebClient())
        {
            var reply = JObject.Parse(client.DownloadString(QueueServiceUrl + "?op=getqitems&qid=" + qid + "&fmt=json"));
            return (reply["value"] as JArray)?.Select(i => (string)i["id"]).ToList() ?? new List<string>();
        }
    }

    public static void WaitFor(Func<bool> condition, string failure, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        while (!condition())
        {
            Assert.True(DateTime.UtcNow < until, failure);
            Thread.Sleep(250);
        }
    }

    private static bool Answers(string url)
    {
        try
        {
            using (var client = new WebClient())
            {
                client.DownloadString(url);
            }
            return true;
        }
        catch (WebException ex)
        {
            return ex.Response != null;
        }
    }

    private void Start(string folder, string dll, string arguments)
    {
        var process = Process.Start(new ProcessStartInfo("dotnet", dll + " " + arguments)
        {
            WorkingDirectory = folder,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        process.OutputDataReceived += (s, e) => { };
        process.ErrorDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    private static void Run(string file, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
        {
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            Assert.Equal(0, process.ExitCode);
        }
    }

    private static void CopyFolder(string from, string to)
    {
        foreach (string dir in Directory.GetDirectories(from, "*", SearchOption.AllDirectories))
        {
            Directory.CreateDirectory(dir.Replace(from, to));
        }
        Directory.CreateDirectory(to);
        foreach (string file in Directory.GetFiles(from, "*", SearchOption.AllDirectories))
        {
            File.Copy(file, file.Replace(from, to));
        }
    }

    internal static int FreePort() => FreePorts.Next();

    public void Dispose()
    {
        ServicePointManager.ServerCertificateValidationCallback = null;
        foreach (var process in _processes)
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
        }
        _configService.Close();
        // Stops the c-icap that start-icap.sh started (its pid file is in the script's folder for the port).
        string pidFile = $"/tmp/c-icap-{IcapPort}/c-icap.pid";
        if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out int pid))
        {
            Process.Start("kill", pid.ToString()).WaitForExit();
        }
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("services")]
public class ServicesCollection : ICollectionFixture<ServicesRig>
{
}
