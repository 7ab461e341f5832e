/*
 * Sets up everything the uploader task reaches and tears it all down. A temporary root is made the
 * common folder, and azurite and s3rver start on free loopback ports. A minimal web app answers
 * the cloud-settings request with a fixed configuration, and the queue site is served on Kestrel.
 * The settings files point the task at those ports, and the helpers add upload items, read them
 * back and poll through the site's rest/queue.aspx. One instance serves the whole uploader
 * collection, and Dispose stops the servers and deletes the root.
 */
using System.Diagnostics;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.CloudStorageUploaderService.Tests;

/// <summary>
/// What the uploader works against: a temporary common folder (configs and the storage location), the queue service
/// (the StorageCenter site 011 as its Program joins it, on Kestrel), a plain config-service stand-in that hands out the
/// cloud settings (secrets AES-encrypted with the pass phrase kept protected in TempData1, as in production), and
/// azurite-blob and s3rver.
/// </summary>
public sealed class UploaderFixture : IDisposable
{
    public const string QueueId = "8118EBBD-89F7-4B76-8DDA-9181AE9067F1";
    public const string AzureContainer = "upload-azure";
    public const string S3Bucket = "upload-s3";
    // Azurite's well-known development account.
    public const string AzureAccount = "devstoreaccount1";
    public const string AzureKey = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
    private const string PassPhrase = "uploader-test-pass-phrase";

    /// <summary>
    /// A new folder for each fixture, so runs never share queue state or files.
    /// </summary>
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "sc-upload-" + Guid.NewGuid().ToString("n"));
    public string StorageLocation => Path.Combine(Root, "storage");
    public string AzureEndpoint { get; }
    public string S3Endpoint { get; }
    public HttpClient Queue { get; }

    private readonly int _queuePort = Servers.FreePort();
    private readonly string _configServiceUrl;
    private readonly Process _azurite;
    private readonly Process _s3rver;
    private readonly WebApplication _configService;
    private readonly WebApplicationFactory<global::Program> _queueSite;

    public UploaderFixture()
    {
        // Must come first: ConfigsFolder and every settings file written below are resolved under
        // this root.
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(Path.Combine(StorageLocation, "Queue"));
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);

        var azurePort = Servers.FreePort();
        _azurite = Servers.StartTool("azurite-blob", $"--blobHost 127.0.0.1 --blobPort {azurePort} --location {Root}/azurite --silent --skipApiVersionCheck", azurePort);
        // Azurite addresses blobs with the account name in the path, so the endpoint ends with the
        // account.
        AzureEndpoint = $"http://127.0.0.1:{azurePort}/{AzureAccount}";
        var s3Port = Servers.FreePort();
        Directory.CreateDirectory(Path.Combine(Root, "s3"));
        _s3rver = Servers.StartTool("s3rver", $"--address 127.0.0.1 --port {s3Port} --directory {Root}/s3 --silent", s3Port);
        S3Endpoint = $"http://127.0.0.1:{s3Port}";

        _configServiceUrl = $"http://127.0.0.1:{Servers.FreePort()}/";
        // Every secret and container name is encrypted with PassPhrase, which the settings give
        // the worker only in protected form. The account name and the endpoints stay plain.
        var cloud = new CloudStorageUploaderConfig
        {
            AzureAccountName = AzureAccount,
            AzureSecretKey = OnPremise.EncryptKeyAES(AzureKey, PassPhrase),
            AzureContainerName = OnPremise.EncryptKeyAES(AzureContainer, PassPhrase),
            AzureEndpointSuffix = AzureEndpoint,
            S3AccessKey = OnPremise.EncryptKeyAES("S3RVER", PassPhrase),
            S3SecretKey = OnPremise.EncryptKeyAES("S3RVER", PassPhrase),
            S3ContainerName = OnPremise.EncryptKeyAES(S3Bucket, PassPhrase),
            S3EndpointAddress = S3Endpoint,
            S3ForcePathStyle = "true"
        };
        var configService = WebApplication.CreateBuilder();
        configService.WebHost.UseUrls(_configServiceUrl);
        _configService = configService.Build();
        // Returns the same serialized configuration on every request to this route.
        _configService.MapGet("/api/CloudStorageUploaderConfig/GetCloudStorageUploaderServiceConfig",
            () => Results.Text(JsonConvert.SerializeObject(cloud), "application/json"));
        _configService.StartAsync().GetAwaiter().GetResult();

        // Written before the queue site is built, so the settings files already exist when it
        // starts.
        WriteSettings(StorageProviderType.WindowsAzure, deleteAfterUpload: true, enabled: true);
        _queueSite = new WebApplicationFactory<global::Program>();
        // Kestrel on a real port, rather than the factory's in-memory server, lets the worker
        // reach the site at the QueueServiceUrl written in the settings.
        _queueSite.UseKestrel(_queuePort);
        _queueSite.StartServer();
        V6Config.SetServiceProvider(_queueSite.Services);
        Queue = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{_queuePort}/") };
    }

    /// <summary>
    /// The storage center's and the uploader task's settings files, as an administrator leaves them.
    /// </summary>
    public void WriteSettings(StorageProviderType provider, bool deleteAfterUpload, bool enabled)
    {
        // StorageCenterId, QueueServiceUrl and the two config URLs tie the worker to this
        // fixture's site and config app; TempData1 holds the protected pass phrase.
        Write("storage-center.settings.json", new JObject
        {
            ["storage-center"] = new JObject
            {
                ["StorageLocation"] = StorageLocation,
                ["StorageCenterId"] = "sc-uploader",
                ["QueueServiceUrl"] = $"http://127.0.0.1:{_queuePort}/rest/queue.aspx",
                ["ConfigServiceUrl"] = _configServiceUrl,
                ["PrimaryConfigServiceUrl"] = _configServiceUrl,
                ["TempData1"] = PassPhrase.ProtectBase64(),
                ["StorageProvider"] = provider.ToString(),
                ["QueueSDKRestricted"] = true
            }
        });
        // A one-second Period keeps the tests' polling short. IsEnabled false is how
        // DisabledTask_LeavesQueuedItemsAlone turns the task off.
        Write("cloud-storage-uploader-service.settings.json", new JObject
        {
            ["cloud-storage-uploader-task"] = new JObject
            {
                ["IsEnabled"] = enabled,
                ["Period"] = "00:00:01",
                ["BatchSize"] = 10,
                ["DeleteAfterUpload"] = deleteAfterUpload,
                ["MaxNumberOfThreads"] = 2
            }
        });
    }

    private static void Write(string name, JObject content) =>
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, name), content.ToString());

    /// <summary>
    /// A cache file under persistentstorage\bucket\account, as the site leaves an uploaded file.
    /// </summary>
    public string CacheFile(string bucket, string account, string name, string content)
    {
        // A queued filepath such as acct1\fiplain is relative to the bucket folder under
        // persistentstorage, so the bucket and account given here must match the item's.
        var path = Path.Combine(StorageLocation, "persistentstorage", bucket, account, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, content);
        return path;
    }

    public async Task<string> QueueCall(string op, params (string Key, string Value)[] form)
    {
        // Every queue operation is a form POST with op in the query. The raw body is returned
        // whatever the status.
        var response = await Queue.PostAsync("rest/queue.aspx?op=" + op + "&fmt=json",
            new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));
        return await response.Content.ReadAsStringAsync();
    }

    /// <summary>
    /// The blob holds pipe-separated key=value pairs ending in '|'. For ('azplain', 'bk1',
    /// @"acct1\fiplain") it reads
    /// 'filename=azplain.dat|fileid=azplain|filepath=acct1\fiplain|bucket=bk1|'.
    /// </summary>
    public Task<string> AddUploadItem(string itemId, string bucket, string filePath) => QueueCall("createqitem",
        ("qid", QueueId), ("itemID", itemId), ("Operation", "upload"), ("CreateTimeStamp", DateTime.UtcNow.Ticks.ToString()),
        ("UserID", ""), ("ErrorCode", "0"), ("ErrorMsg", ""),
        ("ItemBlob", $"filename={itemId}.dat|fileid={itemId}|filepath={filePath}|bucket={bucket}|"));

    public JToken? QueueItem(string itemId)
    {
        // Blocks on the call so the method can serve directly as a WaitFor condition.
        var reply = JObject.Parse(Queue.GetStringAsync($"rest/queue.aspx?op=getqitem&qid={QueueId}&itemID={itemId}&fmt=json").Result);
        // Returns null when the service reports an error, which is how the tests tell that an item
        // has left the queue.
        return (bool)reply["error"]! ? null : reply["value"];
    }

    public IDisposable RunWorker() => Servers.RunWorker(_queueSite.Services);

    /// <summary>
    /// Queue ids are compared ignoring case.
    /// </summary>
    public bool QueueExists() =>
        JObject.Parse(Queue.GetStringAsync("rest/queue.aspx?op=list&fmt=json").Result)["value"] is JArray queues
        && queues.Any(q => string.Equals((string?)q["id"], QueueId, StringComparison.OrdinalIgnoreCase));

    public void Dispose()
    {
        Queue.Dispose();
        _queueSite.Dispose();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        foreach (var process in new[] { _azurite, _s3rver })
        {
            // Kill(true) ends the process together with its descendants.
            process.Kill(true);
            process.WaitForExit(10000);
            process.Dispose();
        }
        // If a file is still in use, the folder is left behind rather than failing disposal.
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }
}

/// <summary>
/// Gives the collection's tests one UploaderFixture; xUnit runs them one after another.
/// </summary>
[CollectionDefinition("uploader")]
public class UploaderCollection : ICollectionFixture<UploaderFixture>
{
}
