/*
 * Runs the file-copy worker against three local servers. The queue web site is hosted on a real
 * Kestrel port. The cloud API runs as a separate dotnet process, reached through a TLS front that
 * the settings name as the proxy. A minimal config service returns the zone secret encrypted with
 * the pass phrase. The constructor seeds the key file, starts these servers and replaces two
 * process-wide hooks (host resolution and certificate validation); Dispose puts both hooks back
 * and stops the servers. One test follows a download item through to an encrypted file and a
 * follow-on upload-queue item. Another checks that an unknown direction is retried with an error
 * recorded. A separate class checks that the upload part pool's Shutdown waits for its threads.
 */
using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.API;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading;
using MeldaRix.StorageCenter.FileCopyService.RestApiV1Client.Threading.Model;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.FileCopyService.Tests;

/// <summary>
/// The copy task run from the worker's Program against the queue service (site 011 as its Program joins it), the
/// cloud-API stand-in (its own process, reached over HTTPS through the proxy that the storage center's settings
/// name) and a plain config-service stand-in that hands out the zone secret.
/// </summary>
[Collection("worker")]
public sealed class CopyJobTests : IDisposable
{
    /// <summary>
    /// Both copy tests use this queue id. The first leaves the queue in place, so the second
    /// deletes and recreates it.
    /// </summary>
    private const string CopyQueue = "17CC9C70-0486-4D5E-BD25-42C6F8074482";
    private const string UploadQueue = "copy-test-upload";
    private const string ZoneId = "zocopy";
    private const string Account = "a0000000-0000-0000-0000-0000000000c1";
    private const string PassPhrase = "copy-test-pass-phrase";
    private const string CloudHost = "acme.meldarix.test";

    /// <summary>
    /// The cloud process gets this value on its command line, and the config service returns it
    /// encrypted, so the worker and the cloud sign with the same 32-byte key.
    /// </summary>
    private readonly string _zoneSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
    private readonly string _storage = Path.Combine(Worker.Root, "storage");
    /// <summary>
    /// Field initializers run before the constructor body, so the port is fixed before the process
    /// is launched with it.
    /// </summary>
    private readonly int _cloudPort = FreePort();
    private readonly Process _standIn;
    private readonly TlsFront _front;
    private readonly WebApplication _configService;
    private readonly WebApplicationFactory<global::Program> _queueSite;
    private readonly HttpClient _queue;
    private readonly HttpClient _cloud = new();

    public CopyJobTests()
    {
        Directory.CreateDirectory(Path.Combine(_storage, "Queue"));
        // Seeds the key database with an initialized flag and two entries. Both are encrypted with
        // PassPhrase, the same phrase that TempData1 carries in protected form in the settings.
        var db = SimpleDatabase.FromDiskOrMakeNew(Path.Combine(_storage, "SCKeys.txt"));
        db["initialized"] = "true";
        db["SCData1"] = OnPremise.EncryptKeyAES("copy-test-encryption-key", PassPhrase);
        db["SCData5"] = OnPremise.EncryptKeyAES("true", PassPhrase);
        db.ToDisk(Path.Combine(_storage, "SCKeys.txt"));

        // Walks up from the test output folder to the folder holding Backend.sln. The cloud API
        // DLL must already be built in Debug for net10.0 at the path below.
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "Backend.sln"))) root = root.Parent!;
        _standIn = Process.Start(new ProcessStartInfo("dotnet",
            $"{Path.Combine(root.FullName, "stubs/CloudApiStandIn/bin/Debug/net10.0/CloudApiStandIn.dll")} --urls http://127.0.0.1:{_cloudPort} --StandIn:ZoneId={ZoneId} --StandIn:ZoneSecret={_zoneSecret} --StandIn:DownloadScheme=https")
            { RedirectStandardOutput = true })!;
        // Drains redirected output so the child never blocks on a full pipe.
        _standIn.OutputDataReceived += (_, _) => { };
        _standIn.BeginOutputReadLine();
        _front = new TlsFront(_cloudPort);

        var configServiceUrl = $"http://127.0.0.1:{FreePort()}/";
        var configService = WebApplication.CreateBuilder();
        configService.WebHost.UseUrls(configServiceUrl);
        _configService = configService.Build();
        var encryptedSecret = OnPremise.EncryptKeyAES(_zoneSecret, PassPhrase);
        // Returns the secret as TempData2, encrypted with PassPhrase. The worker needs the phrase
        // from TempData1 to read it.
        _configService.MapGet("/api/StorageCenterConfig", () => Results.Json(new { TempData2 = encryptedSecret }));
        _configService.StartAsync().GetAwaiter().GetResult();

        var queuePort = FreePort();
        // The queue URL names a port the site is not yet listening on; it starts right after.
        // BypassOnLocal false sends even loopback traffic through the TLS front.
        Worker.WriteSettings(_storage, enabled: true, new JObject
        {
            ["QueueServiceUrl"] = $"http://127.0.0.1:{queuePort}/rest/queue.aspx",
            ["ConfigServiceUrl"] = configServiceUrl,
            ["PrimaryConfigServiceUrl"] = configServiceUrl,
            ["TempData1"] = PassPhrase.ProtectBase64(),
            ["QueueSDKRestricted"] = true,
            ["Proxy"] = new JObject { ["IsEnabled"] = true, ["Address"] = "127.0.0.1", ["Port"] = _front.Port, ["BypassOnLocal"] = false }
        });
        _queueSite = new WebApplicationFactory<global::Program>();
        // Kestrel on a real port rather than an in-memory server, because the worker reaches the
        // site through its own HTTP client.
        _queueSite.UseKestrel(queuePort);
        _queueSite.StartServer();
        _queue = new HttpClient { BaseAddress = new Uri($"http://127.0.0.1:{queuePort}/") };

        // The cloud's name resolves to a public address; the proxy carries the connection. Only the test's own
        // certificate is trusted for it.
        FileCopyRequestPolicy.ResolveHost = name => name == CloudHost ? new[] { IPAddress.Parse("198.51.100.7") } : Dns.GetHostAddresses(name);
        // Accepts a server certificate only when its hash equals the front's certificate.
        ServicePointManager.ServerCertificateValidationCallback = (_, certificate, _, _) =>
            certificate != null && certificate.GetCertHashString() == _front.Certificate.GetCertHashString();
    }

    [Fact]
    public async Task DownItem_IsSavedEncryptedUnderTheStorageLocation_NotifiedToTheCloudAndRemoved()
    {
        // The Guid makes the content differ on each run, so a stale file cannot pass the
        // comparison.
        var content = Encoding.UTF8.GetBytes("quarterly report " + Guid.NewGuid());
        var fileId = await SeedCloudFile("report.txt", content);
        string fileIdInCloud, bucket, stored, extension;
        byte[] decrypted;
        using (new Worker())
        {
            await QueueCall("create", ("qid", CopyQueue), ("name", "copy"), ("operation", "copy"));
            await QueueCall("create", ("qid", UploadQueue), ("name", "upload"), ("operation", "upload"));
            // ItemBlob is a pipe-separated list of key=value pairs. direction=down and the seeded
            // fileid ask the worker to bring that cloud file into local storage.
            await QueueCall("createqitem", ("qid", CopyQueue), ("itemID", "cp1"), ("Operation", "copy"),
                ("CreateTimeStamp", DateTime.UtcNow.Ticks.ToString()), ("UserID", ""), ("ErrorCode", "0"), ("ErrorMsg", ""),
                ("ItemBlob", $"subdomain={CloudHost}|zoneid={ZoneId}|opid=op1|bp=\\s3\\bk3|direction=down|fileid={fileId}|accountid={Account}|pid=fotop|filename=report.txt|"));

            var end = DateTime.UtcNow.AddSeconds(60);
            // getqitem reports error true once the item no longer exists, so the loop ends when
            // the worker has removed it. It polls every 250 ms for up to 60 s.
            while (!(bool)(await QueueGet($"op=getqitem&qid={CopyQueue}&itemID=cp1"))["error"]!)
            {
                Assert.True(DateTime.UtcNow < end, "the copy item was not removed");
                await Task.Delay(250);
            }

            // The acknowledgement's saved item is handed on to the upload queue.
            var upload = Assert.Single((JArray)(await QueueGet($"op=getqitems&qid={UploadQueue}"))["value"]!);
            // The queue item is built only to parse DataBlob with GetFromItemBlob; the other
            // fields are left empty.
            var blob = new QueueSvcHelpers.SFQItem("", "", "", "", "", "", (string)upload["DataBlob"]!, "", "", "", "");
            fileIdInCloud = blob.GetFromItemBlob("fileid");
            bucket = blob.GetFromItemBlob("bucket");
            var destination = blob.GetFromItemBlob("filepath");
            extension = global::StorageCenter.Libraries.Encryption.GetEncryptedFileExtensionToUse();
            // Rebuilds the stored file's location from bucket bk3 and the destination path, plus
            // the encrypted-file extension.
            stored = Path.Combine(_storage, PathSelector.PersistentStorageDirName,
                SFPathUtils.MakeLocalCacheFilenameForSFFilePath("bk3", destination)) + extension;
            // Derives the decryption key from the bucket and the encryption part of the path's
            // key, with an empty third argument, then reads the file back through the decrypting
            // stream.
            var key = global::StorageCenter.Libraries.Encryption.CreateEncryptionKey("bk3",
                SFPathUtils.GetEncrPartFromKey(PathSelector.ConvertSFFilePathToKey(destination)), string.Empty);
            using var decrypting = global::StorageCenter.Libraries.Encryption.GetDefaultEncryptionStream(File.OpenRead(stored), key,
                global::StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Read);
            using var plain = new MemoryStream();
            decrypting.CopyTo(plain);
            decrypted = plain.ToArray();
        }

        Assert.True(Worker.TaskHasRun());
        Assert.StartsWith("fi", fileIdInCloud);
        Assert.NotEqual(fileId, fileIdInCloud);
        Assert.Equal("bk3", bucket);
        Assert.NotEqual(string.Empty, extension);
        // Raw bytes must differ from the content while decrypted bytes match it. Only the first
        // content.Length bytes are compared in both checks.
        Assert.NotEqual(content, File.ReadAllBytes(stored).Take(content.Length).ToArray());
        Assert.Equal(content, decrypted.Take(content.Length).ToArray());
    }

    [Fact]
    public async Task ItemWithAnUnsupportedDirection_GetsARetryAndItsErrorRecorded()
    {
        using (new Worker())
        {
            // The other copy test leaves the queue behind; this one starts without it and takes it away after.
            await _queue.PostAsync("rest/queue.aspx?op=delete&fmt=json", new FormUrlEncodedContent(new[] { KeyValuePair.Create("qid", CopyQueue) }));
            await QueueCall("create", ("qid", CopyQueue), ("name", "copy"), ("operation", "copy"));
            try
            {
                // direction=sideways is neither up nor down, so the item is expected to fail with
                // an error code.
                await QueueCall("createqitem", ("qid", CopyQueue), ("itemID", "cp2"), ("Operation", "copy"),
                    ("CreateTimeStamp", DateTime.UtcNow.Ticks.ToString()), ("UserID", ""), ("ErrorCode", "0"), ("ErrorMsg", ""),
                    ("ItemBlob", $"subdomain={CloudHost}|zoneid={ZoneId}|opid=op2|bp=\\s3\\bk3|direction=sideways|fileid=fi2|accountid={Account}|pid=fotop|filename=a.txt|"));

                var end = DateTime.UtcNow.AddSeconds(30);
                JObject item;
                // Polls until the item's ErrorCode is "20", up to 30 s. The last reply is kept for
                // the failure message.
                while ((string?)(item = await QueueGet($"op=getqitem&qid={CopyQueue}&itemID=cp2"))["value"]?["ErrorCode"] != "20")
                {
                    Assert.True(DateTime.UtcNow < end, "no error was recorded: " + item);
                    await Task.Delay(250);
                }
                Assert.Contains("retrycount=1", item.ToString());
            }
            finally
            {
                // Runs even when the wait fails, so no queue or item is left for later tests.
                await QueueCall("deleteqitem", ("qid", CopyQueue), ("itemID", "cp2"));
                await QueueCall("delete", ("qid", CopyQueue));
                // The process keeps the zone secret this test's config service handed out; the next test brings its own.
                typeof(OnPremise).GetField("_zoneSecret", BindingFlags.NonPublic | BindingFlags.Static)!.SetValue(null, null);
            }
        }
    }

    /// <summary>
    /// Appends zoneid and the current UTC ticks, then signs the path and query of that URL with
    /// HMAC-SHA256 keyed by the decoded zone secret. For "/sf/v3/Items(fotop)/Upload2", the signed
    /// text is "/sf/v3/Items(fotop)/Upload2?zoneid=zocopy&amp;timestamp=&lt;ticks&gt;", and the
    /// Base64 hash is escaped and added as h.
    /// </summary>
    private string Signed(string url)
    {
        url += (url.Contains('?') ? "&" : "?") + $"zoneid={ZoneId}&timestamp={DateTime.UtcNow.Ticks}";
        using var hmac = new HMACSHA256(Convert.FromBase64String(_zoneSecret));
        return url + "&h=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(new Uri(url).PathAndQuery))));
    }

    private async Task<string> SeedCloudFile(string name, byte[] content)
    {
        var end = DateTime.UtcNow.AddSeconds(30);
        while (true)
        {
            // Retries while the process is still starting. After 30 s the filter no longer matches
            // and the HttpRequestException propagates.
            try { await _cloud.GetStringAsync($"http://127.0.0.1:{_cloudPort}/"); break; }
            catch (HttpRequestException) when (DateTime.UtcNow < end) { await Task.Delay(250); }
        }
        // Upload2 returns a ChunkUri. Posting the bytes to that signed URI returns an array whose
        // first element carries the new item's Id.
        var spec = JObject.Parse(await (await _cloud.PostAsync(Signed($"http://127.0.0.1:{_cloudPort}/sf/v3/Items(fotop)/Upload2"),
            new StringContent(new JObject { ["FileName"] = name }.ToString()))).Content.ReadAsStringAsync());
        var saved = JArray.Parse(await (await _cloud.PostAsync(Signed((string)spec["ChunkUri"]!), new ByteArrayContent(content))).Content.ReadAsStringAsync());
        return (string)saved[0]["Id"]!;
    }

    private async Task QueueCall(string op, params (string Key, string Value)[] form)
    {
        var reply = JObject.Parse(await (await _queue.PostAsync("rest/queue.aspx?op=" + op + "&fmt=json",
            new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))))).Content.ReadAsStringAsync());
        // Any queue operation that reports error fails the test, naming the operation and the full
        // reply.
        Assert.False((bool)reply["error"]!, op + ": " + reply);
    }

    private async Task<JObject> QueueGet(string query) => JObject.Parse(await _queue.GetStringAsync("rest/queue.aspx?" + query + "&fmt=json"));

    private static int FreePort() => FreePorts.Next();

    /// <summary>
    /// Both static hooks are process-wide, so they are restored first. Later tests would otherwise
    /// resolve the cloud name falsely and reject other certificates.
    /// </summary>
    public void Dispose()
    {
        FileCopyRequestPolicy.ResolveHost = Dns.GetHostAddresses;
        ServicePointManager.ServerCertificateValidationCallback = null;
        _queue.Dispose();
        _cloud.Dispose();
        _queueSite.Dispose();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _front.Dispose();
        // Kill(true) ends the whole process tree, then waits up to 10 s for exit.
        _standIn.Kill(true);
        _standIn.WaitForExit(10000);
        _standIn.Dispose();
    }
}

/// <summary>
/// The threaded uploader's pool of part workers, stopped as the upload stops it when a part fails.
/// </summary>
public class UploadWorkerPoolTests
{
    /// <summary>
    /// A single thread means only one part runs at a time, so the other two stay queued behind the
    /// blocked first part. Execute is left empty.
    /// </summary>
    private sealed class Pool() : MultiThreader(new MultiThreaderConfig { NumberOfThreads = 1 }), IMultiThreader
    {
        public Thread[] Threads => ExecutedThreads;

        public void Execute()
        {
        }
    }

    /// <summary>
    /// Signals that it started, blocks until the gate opens, then counts itself as run.
    /// </summary>
    private sealed class Part(ManualResetEventSlim started, ManualResetEventSlim gate, Action ran) : IThreadQueueItem
    {
#pragma warning disable CS0067 // the pool raises none of them
        public event EventHandler? Starting, UpdateProgress, Completed, Error;
#pragma warning restore CS0067

        public void Execute()
        {
            started.Set();
            gate.Wait();
            ran();
        }

        public void Dispose()
        {
        }
    }

    [Fact]
    public void Shutdown_ReturnsOnlyOnceTheWorkersHaveStopped_WithoutStartingTheQueuedParts()
    {
        var pool = new Pool();
        using var started = new ManualResetEventSlim();
        using var gate = new ManualResetEventSlim();
        var ran = 0;
        for (var i = 0; i < 3; i++)
        {
            pool.EnqueueThreadQueueItem(new Part(started, gate, () => Interlocked.Increment(ref ran)));
        }
        // The pool is passed to itself as the invoker that starts its threads.
        pool.StartInvokerPool(pool);
        Assert.True(started.Wait(TimeSpan.FromSeconds(10)));

        // The part in flight ends a moment after Shutdown is called.
        var finish = Task.Run(async () => { await Task.Delay(300); gate.Set(); });
        pool.Shutdown();

        // Shutdown must have waited for the worker thread to end, not merely signalled it.
        Assert.All(pool.Threads, thread => Assert.False(thread.IsAlive));
        finish.Wait();
        // Gives a wrongly started queued part time to run and raise the count before it is
        // checked.
        Thread.Sleep(300);
        Assert.Equal(1, Volatile.Read(ref ran));
    }
}
