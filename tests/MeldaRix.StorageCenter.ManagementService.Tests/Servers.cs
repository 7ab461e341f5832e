using System.Diagnostics;
using System.Net;
using System.Net.Sockets;
using System.Runtime.CompilerServices;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace MeldaRix.StorageCenter.Tests;

/// <summary>
/// What a worker test runs against: a throw-away common folder (settings written by hand), the worker's own
/// Program.Main on a background thread, the queue service (site 011 as its Program joins it, on Kestrel), the
/// cloud-API stand-in (its own process) and a plain config-service stand-in that hands out the zone secret
/// (AES-encrypted with the pass phrase kept protected in TempData1, as in production).
/// </summary>
public static class Servers
{
    public const string ZoneId = "zotest";
    public const string PassPhrase = "worker-test-pass-phrase";
    public static readonly string ZoneSecret = Convert.ToBase64String(System.Security.Cryptography.RandomNumberGenerator.GetBytes(32));

    public static string Root { get; private set; } = string.Empty;

    public static string Configs => CommonAppFolders.ConfigsFolder;

    public static string Storage => Path.Combine(Root, "storage");

    [ModuleInitializer]
    internal static void Init()
    {
        Root = Path.Combine(Path.GetTempPath(), "sc-worker-" + Guid.NewGuid().ToString("n"));
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(Configs);
        Directory.CreateDirectory(CommonAppFolders.LogsFolder);
        Directory.CreateDirectory(Path.Combine(Storage, "Queue"));
        // The library's static settings proxy reads the files once it is first used, so they exist from the start.
        WriteStorageCenter();
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }

    public static int FreePort() => FreePorts.Next();

    public static void WaitFor(Func<bool> condition, TimeSpan timeout, string what)
    {
        var end = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
            Thread.Sleep(250);
        }
    }

    public static void Write(string fileName, JObject content) => File.WriteAllText(Path.Combine(Configs, fileName), content.ToString());

    public static JObject Read(string fileName)
    {
        var path = Path.Combine(Configs, fileName);
        return File.Exists(path) ? JObject.Parse(File.ReadAllText(path)) : new JObject();
    }

    /// <summary>The storage center's settings file, as an administrator leaves it.</summary>
    public static void WriteStorageCenter(JObject? extra = null)
    {
        var storageCenter = new JObject
        {
            ["StorageLocation"] = Storage,
            ["StorageCenterId"] = "sctest",
            ["ZoneId"] = ZoneId,
            ["TempData1"] = PassPhrase.ProtectBase64(),
            ["TempData2"] = ZoneSecret.ProtectBase64()
        };
        storageCenter.Merge(extra ?? new JObject());
        Write("storage-center.settings.json", new JObject { ["storage-center"] = storageCenter });
    }

    /// <summary>Runs a worker's Program.Main until the returned handle is disposed.</summary>
    public static IDisposable RunWorker(Action<string[]> main)
    {
        // The library's static settings proxy; the queue service site in this process reads through it as well.
        var previous = V6Config.ServiceProvider;
        V6Config.SetServiceProvider(null!);
        var thread = new Thread(() => main(Array.Empty<string>())) { IsBackground = true };
        thread.Start();
        WaitFor(() => V6Config.ServiceProvider != null, TimeSpan.FromSeconds(30), "the worker's host was not built");
        var lifetime = V6Config.ServiceProvider.GetRequiredService<IHostApplicationLifetime>();
        return new Stopper(() =>
        {
            lifetime.StopApplication();
            thread.Join(TimeSpan.FromSeconds(30));
            // The stopped host's provider is disposed: hand the proxy back.
            V6Config.SetServiceProvider(previous);
        });
    }

    private sealed class Stopper(Action stop) : IDisposable
    {
        public void Dispose() => stop();
    }
}

/// <summary>The queue service, the cloud-API stand-in and the config-service stand-in, started for one test.</summary>
public sealed class Backends : IDisposable
{
    public int CloudPort { get; } = Servers.FreePort();
    public int QueuePort { get; } = Servers.FreePort();
    public string ConfigServiceUrl { get; } = $"http://127.0.0.1:{Servers.FreePort()}/";
    public HttpClient Queue { get; }
    public HttpClient Cloud { get; } = new();

    private readonly Process _standIn;
    private readonly WebApplication _configService;
    private int _zoneConfigRequests;

    public int ZoneConfigRequests => _zoneConfigRequests;

    /// <summary>The cloud storage settings the config service hands out (secrets AES-encrypted with the pass phrase).</summary>
    public MeldaRix.StorageCenter.Common.Configuration.CloudStorageUploaderConfig CloudSettings { get; set; } = new();
    private readonly WebApplicationFactory<global::Program> _queueSite;

    /// <param name="cloudPort">The stand-in's port, when the test needs it before the servers start (0: any free port).</param>
    /// <param name="settings">Storage-center settings beyond those that point at these servers, written before the queue
    /// service starts.</param>
    public Backends(int cloudPort = 0, Func<Backends, JObject>? settings = null)
    {
        if (cloudPort != 0)
        {
            CloudPort = cloudPort;
        }
        // Written before anything reads the settings: the library's static settings proxy loads them on first use.
        var storageCenter = StorageCenterSettings();
        storageCenter.Merge(settings?.Invoke(this) ?? new JObject());
        Servers.WriteStorageCenter(storageCenter);

        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Backend.sln"))) root = root.Parent!;
        _standIn = Process.Start(new ProcessStartInfo("dotnet",
            $"{Path.Combine(root.FullName, "stubs/CloudApiStandIn/bin/Debug/net10.0/CloudApiStandIn.dll")} --urls http://127.0.0.1:{CloudPort} --StandIn:ZoneId={Servers.ZoneId} --StandIn:ZoneSecret={Servers.ZoneSecret}")
            { RedirectStandardOutput = true })!;
        _standIn.OutputDataReceived += (_, _) => { };
        _standIn.BeginOutputReadLine();
        try
        {
            var configService = WebApplication.CreateBuilder();
            configService.WebHost.UseUrls(ConfigServiceUrl);
            _configService = configService.Build();
            var encryptedSecret = OnPremise.EncryptKeyAES(Servers.ZoneSecret, Servers.PassPhrase);
            _configService.MapGet("/api/StorageCenterConfig", () => Results.Json(new { TempData2 = encryptedSecret }));
            _configService.MapGet("/api/CloudStorageUploaderConfig/GetCloudStorageUploaderServiceConfig",
                () => Results.Text(Newtonsoft.Json.JsonConvert.SerializeObject(CloudSettings), "application/json"));
            // The primary config service's zone settings (settings sync pulls them).
            _configService.MapGet("/api/StroageZoneConfig", () =>
            {
                Interlocked.Increment(ref _zoneConfigRequests);
                return Results.Json(new { });
            });
            // The zone web app's health endpoint, signed with the zone secret over its path and query.
            _configService.MapGet("/healthstats.ashx", (HttpContext context) =>
            {
                var pathAndQuery = context.Request.Path.Value + context.Request.QueryString.Value;
                var signed = pathAndQuery.Substring(0, pathAndQuery.IndexOf("&h=", StringComparison.Ordinal));
                using var hmac = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(Servers.ZoneSecret));
                var valid = Convert.ToBase64String(hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(signed))) == context.Request.Query["h"];
                return Results.Json(valid ? new { error = false, value = "***ONLINE***" } : (object)new { error = true, errorMessage = "bad signature" });
            });
            _configService.StartAsync().GetAwaiter().GetResult();

            _queueSite = new WebApplicationFactory<global::Program>();
            _queueSite.UseKestrel(QueuePort);
            _queueSite.StartServer();
            Queue = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{QueuePort}/") };

            Servers.WaitFor(() =>
            {
                try { return Cloud.GetAsync($"http://127.0.0.1:{CloudPort}/").Result.IsSuccessStatusCode; }
                catch (AggregateException) { return false; }
            }, TimeSpan.FromSeconds(30), "the cloud-API stand-in did not start");
        }
        catch
        {
            // A server that failed to start leaves no stand-in process behind.
            _standIn.Kill(true);
            throw;
        }
    }

    /// <summary>The storage-center settings that point at these servers.</summary>
    public JObject StorageCenterSettings() => new()
    {
        ["QueueServiceUrl"] = $"http://127.0.0.1:{QueuePort}/rest/queue.aspx",
        ["ConfigServiceUrl"] = ConfigServiceUrl,
        ["PrimaryConfigServiceUrl"] = ConfigServiceUrl,
        ["QueueSDKRestricted"] = true
    };

    public async Task<JObject> QueueCall(string op, params (string Key, string Value)[] form)
    {
        var text = await (await Queue.PostAsync("rest/queue.aspx?op=" + op + "&fmt=json",
            new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))))).Content.ReadAsStringAsync();
        Assert.True(text.StartsWith('{'), op + ": " + text);
        var reply = JObject.Parse(text);
        Assert.False((bool)reply["error"]!, op + ": " + reply);
        return reply;
    }

    public async Task<JObject> QueueGet(string query) => JObject.Parse(await Queue.GetStringAsync("rest/queue.aspx?" + query + "&fmt=json"));

    /// <summary>A new, empty queue (one an earlier test left is removed first).</summary>
    public async Task CreateQueue(string id, string name)
    {
        await Queue.PostAsync("rest/queue.aspx?op=delete&fmt=json", new FormUrlEncodedContent(new Dictionary<string, string> { ["qid"] = id }));
        await QueueCall("create", ("qid", id), ("name", name), ("operation", name));
    }

    public Task CreateItem(string queueId, string itemId, string operation, string itemBlob) => QueueCall("createqitem",
        ("qid", queueId), ("itemID", itemId), ("Operation", operation), ("CreateTimeStamp", DateTime.UtcNow.Ticks.ToString()),
        ("UserID", ""), ("ErrorCode", "0"), ("ErrorMsg", ""), ("ItemBlob", itemBlob));

    public async Task<bool> ItemExists(string queueId, string itemId)
    {
        var reply = await (await Queue.GetAsync($"rest/queue.aspx?op=getqitem&qid={queueId}&itemID={itemId}&fmt=json")).Content.ReadAsStringAsync();
        Assert.True(reply.StartsWith('{'), "getqitem: " + reply);
        return !(bool)JObject.Parse(reply)["error"]!;
    }

    public void Dispose()
    {
        Queue.Dispose();
        Cloud.Dispose();
        _queueSite.Dispose();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _standIn.Kill(true);
        _standIn.WaitForExit(10000);
        _standIn.Dispose();
    }
}

public static class BackendsExtensions
{
    /// <summary>A v3 API address signed for the test zone, as the client replacement signs it.</summary>
    public static string Signed(this Backends _, string url)
    {
        url += (url.Contains('?') ? "&" : "?") + $"zoneid={Servers.ZoneId}&timestamp={DateTime.UtcNow.Ticks}";
        using var hmac = new System.Security.Cryptography.HMACSHA256(Convert.FromBase64String(Servers.ZoneSecret));
        var signed = hmac.ComputeHash(System.Text.Encoding.UTF8.GetBytes(new Uri(url).PathAndQuery));
        return url + "&h=" + Uri.EscapeDataString(Convert.ToBase64String(signed));
    }
}

/// <summary>
/// npm's azurite (blob service) on a free port of 127.0.0.1, with its well-known development account; one per test run,
/// since the library keeps the zone's cloud settings once read.
/// </summary>
public sealed class Azurite
{
    public const string Account = "devstoreaccount1";
    public const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    public const string ContainerName = "zone-cloud";
    private static readonly Lazy<Azurite> _shared = new(() => new Azurite());
    private readonly Process _process;

    public static Azurite Shared => _shared.Value;

    private Azurite()
    {
        var port = Servers.FreePort();
        Endpoint = $"http://127.0.0.1:{port}/{Account}";
        _process = Process.Start(new ProcessStartInfo("azurite-blob",
            $"--blobHost 127.0.0.1 --blobPort {port} --location {Servers.Root}/azurite-{port} --silent --skipApiVersionCheck") { RedirectStandardOutput = true })!;
        _process.OutputDataReceived += (_, _) => { };
        _process.BeginOutputReadLine();
        Servers.WaitFor(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } },
            TimeSpan.FromSeconds(30), "azurite did not start");
        AppDomain.CurrentDomain.ProcessExit += (_, _) => _process.Kill(true);
    }

    public string Endpoint { get; }

    /// <summary>The zone's cloud storage settings, as the config service hands them out.</summary>
    public MeldaRix.StorageCenter.Common.Configuration.CloudStorageUploaderConfig Settings() => new()
    {
        AzureAccountName = Account,
        AzureSecretKey = OnPremise.EncryptKeyAES(Key, Servers.PassPhrase),
        AzureContainerName = OnPremise.EncryptKeyAES(ContainerName, Servers.PassPhrase),
        AzureEndpointSuffix = Endpoint
    };

    public async Task<Azure.Storage.Blobs.BlobContainerClient> Container()
    {
        var container = new Azure.Storage.Blobs.BlobContainerClient(new Uri($"{Endpoint}/{ContainerName}"), new Azure.Storage.StorageSharedKeyCredential(Account, Key));
        await container.CreateIfNotExistsAsync();
        return container;
    }
}
