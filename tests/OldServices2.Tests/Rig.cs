using System.Configuration;
using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace OldServices2.Tests;

/// <summary>
/// What 003, 031 and 032 run against: the StorageCenter site (011, its queue service) and the cloud-API stand-in (HTTP and
/// HTTPS) as their own processes, azurite, a small config service handing out the storage center's and the cloud
/// storage's settings, the settings files in a temporary common folder and the services' appSettings in this process.
/// </summary>
public sealed class Rig : IDisposable
{
    public const string ZoneId = "zn-old2";
    public const string StorageCenterId = "sc-old2";
    /// <summary>
    /// Created in azurite during Start, and handed out encrypted by the config service as
    /// AzureContainerName.
    /// </summary>
    public const string Container = "old2-container";
    public const string AzureAccount = "devstoreaccount1";
    /// <summary>
    /// The shared key used both by the rig's own container client and, encrypted, by the config
    /// service's AzureSecretKey answer; the two must match for the services to reach the container.
    /// </summary>
    private const string AzureKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    private const string PassPhrase = "old2-pass-phrase";

    /// <summary>
    /// A fresh folder for each rig; storage, the site copy, azurite data and certificates all live
    /// under it, and Dispose deletes it.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "old2-" + Guid.NewGuid().ToString("n"));
    public string StorageLocation => Path.Combine(Root, "storage");
    public string ZoneSecret { get; } = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
    public string CloudUrl { get; private set; }
    public int CloudHttpsPort { get; private set; }
    public string QueueServiceUrl { get; private set; }
    public string UserId { get; private set; }

    public string Repo => _repo;
    private readonly string _repo;
    private readonly List<Process> _processes = new List<Process>();
    private readonly HttpListener _configService = new HttpListener();

    public Rig()
    {
        // Climbs parent folders from the test assembly until one holds Backend.sln; build outputs
        // and service defaults are found relative to it.
        _repo = Path.GetDirectoryName(typeof(Rig).Assembly.Location);
        while (!File.Exists(Path.Combine(_repo, "Backend.sln")))
        {
            _repo = Path.GetDirectoryName(_repo);
        }
        // Must run before Start is compiled, because the library fixes its folder paths when its
        // types are first initialized.
        CommonAppFolders.SetRoot(Root);
        try
        {
            Start();
        }
        catch
        {
            // xunit disposes only a fixture it could build: what the rig started stops here when its setup fails.
            Dispose();
            throw;
        }
    }

    /// <summary>Apart from the constructor, so the library's type initializers run after SetRoot (Mono runs them when it compiles a method).</summary>
    [System.Runtime.CompilerServices.MethodImpl(System.Runtime.CompilerServices.MethodImplOptions.NoInlining)]
    private void Start()
    {
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        Directory.CreateDirectory(Path.Combine(StorageLocation, "Queue"));
        // Four ports for cloud HTTP, the config service, the site and azurite; the HTTPS port
        // follows.
        int cloudPort = FreePort(), configPort = FreePort(), sitePort = FreePort(), azurePort = FreePort();
        CloudHttpsPort = FreePort();
        CloudUrl = "http://127.0.0.1:" + cloudPort + "/";
        string configServiceUrl = "http://127.0.0.1:" + configPort + "/", siteUrl = "http://127.0.0.1:" + sitePort + "/";
        QueueServiceUrl = siteUrl + "rest/queue.aspx";

        // Set first so they are in place before anything reads configuration; Start sets them
        // again after System.Web takes configuration over.
        AppSettings();
        SzcLoggerSetup.AddLogging(new SzcLoggerConfiguration { EnableExtendedLogging = true, LogFilesPath = "/tmp/h/old2logs/old2-" });

        // The defaults come from 031's default.settings.json, and only the storage-center section
        // is kept and overridden with this rig's values.
        var storageCenter = (JObject)JObject.Parse(File.ReadAllText(Path.Combine(_repo, "031_CloudStorageUploaderService", "default.settings.json")))["storage-center"];
        storageCenter["StorageLocation"] = StorageLocation;
        storageCenter["StorageCenterId"] = StorageCenterId;
        storageCenter["ZoneId"] = ZoneId;
        storageCenter["QueueServiceUrl"] = QueueServiceUrl;
        storageCenter["MeldaRixUrl"] = CloudUrl;
        storageCenter["ConfigServiceUrl"] = configServiceUrl;
        storageCenter["PrimaryConfigServiceUrl"] = configServiceUrl;
        // Sends the services' cloud storage to Azure, that is, to the local azurite instance.
        storageCenter["StorageProvider"] = StorageProviderType.WindowsAzure.ToString();
        // The copy service reaches the cloud by host name only (https://<subdomain>/...): through the proxy the
        // settings name, a tunnel to the stand-in's HTTPS port; local addresses go direct.
        storageCenter["Proxy"] = new JObject { ["IsEnabled"] = true, ["Address"] = "127.0.0.1", ["Port"] = StartTunnel(), ["BypassOnLocal"] = true };
        // The config service's TempData2 is the zone secret encrypted with this same phrase, so
        // both sides have to use PassPhrase.
        storageCenter["TempData1"] = PassPhrase.ProtectBase64();
        var settings = new JObject { ["storage-center"] = storageCenter };
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());

        // Both answers are built once; requests are served from these fixed bytes.
        var storageCenterConfig = Encoding.UTF8.GetBytes(new JObject
        {
            ["MeldaRixUrl"] = CloudUrl,
            ["ZoneID"] = ZoneId,
            ["StorageLocation"] = StorageLocation,
            ["TempData2"] = OnPremise.EncryptKeyAES(ZoneSecret, PassPhrase)
        }.ToString());
        var cloudConfig = Encoding.UTF8.GetBytes(new JObject
        {
            ["AzureAccountName"] = AzureAccount,
            ["AzureSecretKey"] = OnPremise.EncryptKeyAES(AzureKey, PassPhrase),
            ["AzureContainerName"] = OnPremise.EncryptKeyAES(Container, PassPhrase),
            ["AzureEndpointSuffix"] = $"http://127.0.0.1:{azurePort}/{AzureAccount}"
        }.ToString());
        _configService.Prefixes.Add(configServiceUrl);
        _configService.Start();
        // Each request whose path contains CloudStorageUploaderConfig gets the cloud storage
        // settings, and any other path gets the storage center's; the loop runs until Dispose
        // closes the listener.
        Task.Run(() =>
        {
            while (_configService.IsListening)
            {
                var context = _configService.GetContext();
                var body = context.Request.Url.AbsolutePath.Contains("CloudStorageUploaderConfig") ? cloudConfig : storageCenterConfig;
                context.Response.ContentType = "application/json";
                context.Response.OutputStream.Write(body, 0, body.Length);
                context.Response.Close();
            }
        });

        // Only the blob service, on the free port, with its data under Root.
        Start("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {azurePort} --location {Root}/azurite --silent --skipApiVersionCheck");

        // The stand-in answers the v1 file calls on HTTPS too (the copy service builds https:// URLs), with a certificate made here.
        Run("openssl", $"req -x509 -newkey rsa:2048 -nodes -keyout {Root}/cert.key -out {Root}/cert.pem -days 1 -subj /CN=127.0.0.1 -addext subjectAltName=IP:127.0.0.1");
        Run("openssl", $"pkcs12 -export -out {Root}/cert.pfx -inkey {Root}/cert.key -in {Root}/cert.pem -passout pass:rig");
        Run("openssl", $"x509 -in {Root}/cert.pem -outform der -out {Root}/cert.der");
        string certificateHash = new X509Certificate2(Path.Combine(Root, "cert.der")).GetCertHashString();
        Start("dotnet", Path.Combine(_repo, "stubs", "CloudApiStandIn", "bin", "Debug", "net10.0", "CloudApiStandIn.dll") +
            $" --StandIn:ZoneId={ZoneId} --StandIn:ZoneSecret={ZoneSecret} --Kestrel:Endpoints:Http:Url={CloudUrl} " +
            $"--Kestrel:Endpoints:Https:Url=https://127.0.0.1:{CloudHttpsPort} --Kestrel:Endpoints:Https:Certificate:Path={Root}/cert.pfx --Kestrel:Endpoints:Https:Certificate:Password=rig");

        // A copy of the build output, so its default.settings.json can be rewritten without
        // touching the build; its storage is site-storage, apart from StorageLocation.
        string site = Path.Combine(Root, "site");
        CopyFolder(Path.Combine(_repo, "011_MeldaRixStorageCenterWebStorageC", "bin", "Debug", "net10.0"), site);
        var siteSettings = JObject.Parse(File.ReadAllText(Path.Combine(site, "default.settings.json")));
        siteSettings["storage-center"]["StorageLocation"] = Path.Combine(Root, "site-storage");
        Directory.CreateDirectory(Path.Combine(Root, "site-storage", "Queue"));
        File.WriteAllText(Path.Combine(site, "default.settings.json"), siteSettings.ToString());
        // The site reads the machine's common settings folder too (/usr/share/MeldaRix on Linux); where one exists, the site
        // gets an empty one of its own (a private mount), so its queues are this rig's.
        string siteCommand = "exec dotnet MeldaRix.StorageCenter.Web.StorageCenter.dll --urls " + siteUrl;
        if (Directory.Exists("/usr/share/MeldaRix"))
        {
            Directory.CreateDirectory(Path.Combine(Root, "site-common"));
            siteCommand = $"mount --bind {Root}/site-common /usr/share/MeldaRix && " + siteCommand;
        }
        // unshare -m gives the shell a private mount namespace, so the bind mount is seen only by
        // the site; exec lets dotnet take over that process, so the process Dispose kills is the
        // site itself.
        Start("unshare", "-m sh -c \"" + siteCommand + "\"", site);

        // Waits on the starts themselves: until all answer, or one of them has exited (a loaded machine may take minutes).
        WaitFor(() => _processes.Any(p => p.HasExited) ||
            Answers(QueueServiceUrl + "?op=list&fmt=json") && Answers(CloudUrl + "sf/v3/Items") && Answers($"http://127.0.0.1:{azurePort}/"),
            "the site, the stand-in or azurite did not start", 300);
        Assert.False(_processes.Any(p => p.HasExited), "the site, the stand-in or azurite exited at its start");
        // CreateIfNotExists makes this step harmless if the container is already there.
        new Azure.Storage.Blobs.BlobContainerClient(new Uri($"http://127.0.0.1:{azurePort}/{AzureAccount}/{Container}"),
            new Azure.Storage.StorageSharedKeyCredential(AzureAccount, AzureKey)).CreateIfNotExists();
        // The user whose id Upload passes as zuid.
        UserId = (string)Cloud("POST", "/sf/v3/Users", new JObject { ["Email"] = "old2@example.com" })["Id"];
        // Process-wide: a certificate passes when it has no policy errors or its hash equals the
        // self-made one; Dispose resets the callback.
        ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
            errors == System.Net.Security.SslPolicyErrors.None || (certificate != null && certificate.GetCertHashString() == certificateHash);
        OnPremise.setRegistryValue("StorageCenterID", StorageCenterId);
        OnPremise.setRegistryValue("StorageLocation", StorageLocation);
        // Mono's System.Web takes over the configuration system on its first use (the services' first call to the
        // cloud makes it) and keeps only the sections read before; the values are set again on the one that stays.
        OnPremise.IsMeldaRixReachable();
        AppSettings();
    }

    /// <summary>The services' appSettings: their app.config values, with short intervals.</summary>
    private static void AppSettings()
    {
        // Each value goes through the indexer, which replaces any existing key, so the second call
        // from Start overwrites rather than duplicates.
        AppSetting("UploadQueueID", "8118EBBD-89F7-4B76-8DDA-9181AE9067F1");
        AppSetting("PollingIntervalInMS", "1000");
        AppSetting("DeleteAfterUpload", "true");
        AppSetting("CopyTimer", "1000");
        AppSetting("BatchSize", "10");
        AppSetting("DownloadBufferSizeInMb", "1");
        AppSetting("FileBatchSize", "10");
        AppSetting("MaximumRetryCount", "3");
        AppSetting("startup-timer-in-hours", "1");
        AppSetting("EncryptionTimerValueInMs", "1000");
        AppSetting("EnqueueItemMaximumRetryCount", "3");
        AppSetting("QueueCreationMaximumRetryCount", "3");
    }

    /// <summary>Sets an appSettings value in the collection the services read (this process's, the test runner's).</summary>
    private static void AppSetting(string key, string value)
    {
        // ConfigurationManager.AppSettings is read-only; clearing the non-public IsReadOnly flag
        // on NameObjectCollectionBase lets the indexer write into it.
        var settings = ConfigurationManager.AppSettings;
        typeof(System.Collections.Specialized.NameObjectCollectionBase).GetProperty("IsReadOnly", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(settings, false);
        settings[key] = value;
    }

    /// <summary>A zone-signed request to the stand-in.</summary>
    public JToken Cloud(string method, string pathAndQuery, JToken body = null, byte[] content = null)
    {
        // The HMAC covers the path and query with zoneid already appended, and is added as a
        // URL-escaped base64 "h"; "/sf/v3/Users" becomes "/sf/v3/Users?zoneid=zn-old2&h=…".
        string signed = pathAndQuery + (pathAndQuery.Contains("?") ? "&" : "?") + "zoneid=" + ZoneId;
        using (var hmac = new HMACSHA256(Convert.FromBase64String(ZoneSecret)))
        {
            signed += "&h=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed))));
        }
        using (var client = new WebClient())
        {
            client.Headers[HttpRequestHeader.ContentType] = "application/json";
            string url = CloudUrl.TrimEnd('/') + signed;
            // GET downloads the reply; any other method uploads the raw content when it is given,
            // else the body's JSON, else an empty body.
            string reply = method == "GET" ? client.DownloadString(url)
                : Encoding.UTF8.GetString(client.UploadData(url, method, content ?? Encoding.UTF8.GetBytes(body?.ToString() ?? string.Empty)));
            // An empty reply gives null instead of a parse error.
            return string.IsNullOrEmpty(reply) ? null : JToken.Parse(reply);
        }
    }

    /// <summary>A file of the rig's user in the cloud; returns its item id.</summary>
    public string Upload(string fileName, string content)
    {
        var spec = Cloud("POST", "/sf/v3/Items(fotop)/Upload?zuid=" + UserId, new JObject { ["FileName"] = fileName });
        // Only the path and query of ChunkUri are kept, so the chunk post goes to CloudUrl and is
        // signed again by Cloud.
        string chunk = new Uri((string)spec["ChunkUri"]).PathAndQuery;
        // The chunk reply is an array whose first element carries the new item's Id.
        return (string)Cloud("POST", chunk + (chunk.Contains("?") ? "&" : "?") + "zuid=" + UserId, content: Encoding.UTF8.GetBytes(content))[0]["Id"];
    }

    public JObject Queue(string op, params string[] form)
    {
        var values = new System.Collections.Specialized.NameValueCollection();
        // form holds name and value pairs in turn: ("qid", "Q", "name", "delete") posts qid=Q and
        // name=delete; an odd count throws at form[i + 1].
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

    public void CreateItem(string qid, string itemId, string operation, string blob)
    {
        // The timestamp is the current UTC ticks and the user id is empty; the assertion carries
        // the whole reply as its message.
        var reply = Queue("createqitem", "qid", qid, "itemID", itemId, "Operation", operation, "CreateTimeStamp", DateTime.UtcNow.Ticks.ToString(),
            "ErrorCode", "0", "UserID", "", "ItemBlob", blob);
        Assert.False((bool)reply["error"], reply.ToString());
    }

    public JToken Item(string qid, string itemId)
    {
        using (var client = new WebClient())
        {
            var reply = JObject.Parse(client.DownloadString(QueueServiceUrl + "?op=getqitem&qid=" + qid + "&itemID=" + itemId + "&fmt=json"));
            // Returns null whenever the queue service sets its error flag, otherwise the item's
            // value.
            return (bool)reply["error"] ? null : reply["value"];
        }
    }

    public static void WaitFor(Func<bool> condition, string failure, int seconds = 60)
    {
        var until = DateTime.UtcNow.AddSeconds(seconds);
        // The condition is checked before the clock, so one already true returns at once;
        // otherwise it is polled every 250 ms until the deadline fails the assertion.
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
            // Any HTTP response, even an error status, counts as answering; only failures without
            // a response, such as a refused connection, return false.
            return ex.Response != null;
        }
    }

    private void Start(string file, string arguments, string folder = null)
    {
        var process = Process.Start(new ProcessStartInfo(file, arguments)
        {
            WorkingDirectory = folder ?? Root,
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true
        });
        // Output and error are read and discarded asynchronously, so the child never blocks on a
        // full pipe.
        process.OutputDataReceived += (s, e) => { };
        process.ErrorDataReceived += (s, e) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        _processes.Add(process);
    }

    /// <summary>An HTTP proxy answering CONNECT with a plain tunnel to the stand-in's HTTPS port; returns its port.</summary>
    private int StartTunnel()
    {
        // Port 0 lets the system pick a free port, which is read back from LocalEndpoint and
        // returned.
        var listener = new TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        Task.Run(async () =>
        {
            while (true)
            {
                var client = await listener.AcceptTcpClientAsync();
                _ = Task.Run(async () =>
                {
                    using (client)
                    using (var target = new TcpClient())
                    {
                        var stream = client.GetStream();
                        var header = new StringBuilder();
                        while (!header.ToString().EndsWith("\r\n\r\n"))
                        {
                            int b = stream.ReadByte();
                            // A client that closes before finishing its header is dropped.
                            if (b < 0) return;
                            header.Append((char)b);
                        }
                        await target.ConnectAsync(IPAddress.Loopback, CloudHttpsPort);
                        var ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        await stream.WriteAsync(ok, 0, ok.Length);
                        var other = target.GetStream();
                        // Returns when either direction ends, and the using blocks then close both
                        // sockets.
                        await Task.WhenAny(stream.CopyToAsync(other), other.CopyToAsync(stream));
                    }
                });
            }
        });
        return ((IPEndPoint)listener.LocalEndpoint).Port;
    }

    private static void Run(string file, string arguments)
    {
        using (var process = Process.Start(new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardError = true, RedirectStandardOutput = true }))
        {
            process.StandardOutput.ReadToEnd();
            process.StandardError.ReadToEnd();
            process.WaitForExit();
            // A non-zero exit fails the assertion, so a failed openssl step makes the constructor
            // dispose the rig and rethrow.
            Assert.Equal(0, process.ExitCode);
        }
    }

    private static void CopyFolder(string from, string to)
    {
        // Mirrors the folder tree, then the files, by replacing the source prefix in each path;
        // File.Copy does not overwrite, so the target must be new, as it is under a fresh Root.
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

    private static int FreePort() => FreePorts.Next();

    public void Dispose()
    {
        // Resets the process-wide callback first, then kills each started process;
        // InvalidOperationException covers one that has already exited.
        ServicePointManager.ServerCertificateValidationCallback = null;
        foreach (var process in _processes)
        {
            try { process.Kill(); } catch (InvalidOperationException) { }
        }
        // Closing the listener ends the config service loop.
        _configService.Close();
        // An IOException while deleting Root is ignored so teardown still completes.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// Tests marked [Collection("old2")] share one Rig, built before the first of them and disposed
/// after the last.
/// </summary>
[CollectionDefinition("old2")]
public class Old2Collection : ICollectionFixture<Rig>
{
}
