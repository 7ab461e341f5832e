using System.Diagnostics;
using System.Net;
using System.Reflection;
using CloudApiStandIn;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.ScanWorkers.Tests;

/// <summary>
/// What a scan worker runs against, started for the tests: c-icap (tests/icap/start-icap.sh) when a port is given, the StorageCenter site
/// (011) for its queue service, the cloud-API stand-in holding the files' items, and a minimal local config service
/// handing out the zone secret as the site's own tests do. Settings go to a temporary common folder
/// (configs/storage-center.settings.json and the worker's own settings file).
/// </summary>
public abstract class ScanRig : IDisposable
{
    public const string ZoneId = "zntest";
    public const string StorageCenterId = "sc-test";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "scan-rig-" + Guid.NewGuid().ToString("n"));
    public string StorageLocation => Path.Combine(Root, "storage");
    public string QueueServiceUrl { get; }
    public int? IcapPort { get; }
    public Store Cloud { get; }
    public User User { get; }
    public HttpClient Http { get; } = new HttpClient();

    private readonly WebApplication _standIn;
    private readonly WebApplication _configService;

    protected ScanRig(int? icapPort)
    {
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(Path.Combine(StorageLocation, "Queue"));
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        IcapPort = icapPort;
        if (icapPort != null)
        {
            StartIcap(icapPort.Value);
        }

        string zoneSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
        const string passPhrase = "scan-rig-pass-phrase";
        string cloudUrl = FreeUrl(), configServiceUrl = FreeUrl(), siteUrl = FreeUrl();
        QueueServiceUrl = siteUrl + "rest/queue.aspx";

        _standIn = StandInApp.Build(["--urls", cloudUrl, "--StandIn:ZoneId=" + ZoneId, "--StandIn:ZoneSecret=" + zoneSecret]);
        _standIn.StartAsync().GetAwaiter().GetResult();
        Cloud = _standIn.Services.GetRequiredService<Store>();
        User = Cloud.AddUser("scan.user@example.com");

        WriteSettings("storage-center", "storage-center", new JObject
        {
            ["StorageLocation"] = StorageLocation,
            ["StorageCenterId"] = StorageCenterId,
            ["ZoneId"] = ZoneId,
            ["QueueSDKRestricted"] = true,
            ["QueueServiceUrl"] = QueueServiceUrl,
            ["MeldaRixUrl"] = cloudUrl,
            ["ConfigServiceUrl"] = configServiceUrl,
            ["PrimaryConfigServiceUrl"] = configServiceUrl,
            ["TempData1"] = passPhrase.ProtectBase64()
        });

        var encryptedSecret = OnPremise.EncryptKeyAES(zoneSecret, passPhrase);
        var configService = WebApplication.CreateBuilder();
        configService.WebHost.UseUrls(configServiceUrl);
        _configService = configService.Build();
        _configService.MapGet("/api/StorageCenterConfig", () => Results.Json(new { TempData2 = encryptedSecret }));
        _configService.StartAsync().GetAwaiter().GetResult();

        // The site runs as its Program starts it; it stays up until the test process ends.
        // (applicationName: the site's controllers are found in the application's own assembly, not the test host's).
        var site = typeof(MeldaRix.StorageCenter.Web.StorageCenter.Controllers.QueueController).Assembly;
        new Thread(() => site.EntryPoint!.Invoke(null, [new[] { "--urls", siteUrl, "--applicationName", site.GetName().Name! }])) { IsBackground = true }.Start();
        for (int i = 0; i < 100; i++)
        {
            try { Http.GetStringAsync(QueueServiceUrl + "?op=list&fmt=json").GetAwaiter().GetResult(); break; }
            catch (HttpRequestException) { Thread.Sleep(200); }
        }
    }

    /// <summary>Writes one section of a component settings file in the common folder (e.g. antivirus-service.settings.json).</summary>
    public void WriteSettings(string component, string section, JObject value) =>
        System.IO.File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, component + ".settings.json"), new JObject { [section] = value }.ToString());

    public async Task<JObject> Queue(string op, params (string Key, string Value)[] form)
    {
        var response = await Http.PostAsync(QueueServiceUrl + "?op=" + op + "&fmt=json",
            new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    public async Task<int> CountItems(string qid) =>
        (int)JObject.Parse(await Http.GetStringAsync(QueueServiceUrl + "?op=countqitem&qid=" + qid + "&fmt=json"))["value"]!;

    /// <summary>
    /// An uploaded file as the scan queue sees it: the item in the cloud (in folder "Scans" of the user), its content in the
    /// storage location's persistent storage, and a queue item whose blob names both.
    /// </summary>
    public async Task<string> Enqueue(string qid, string operation, string fileName, string content)
    {
        var folder = Cloud.Items.Values.FirstOrDefault(i => i.Item.Name == "Scans") ?? AddItem(new Folder { Name = "Scans" }, Store.RootId);
        var file = AddItem(new MeldaRix.Api.Models.File { Name = fileName, FileName = fileName, VirusStatus = FileVirusStatus.NotScanned }, folder.Item.Id);

        string filePath = "a1/" + file.Item.Id + "-" + fileName;
        string local = Path.Combine(StorageLocation, PathSelector.PersistentStorageDirName, "bucket1", "a1", Path.GetFileName(filePath).Replace('-', '_'));
        Directory.CreateDirectory(Path.GetDirectoryName(local)!);
        await System.IO.File.WriteAllTextAsync(local, content);

        await Queue("create", ("qid", qid), ("name", operation), ("operation", operation));
        var created = await Queue("createqitem", ("qid", qid), ("itemID", file.Item.Id), ("Operation", operation),
            ("CreateTimeStamp", DateTime.UtcNow.Ticks.ToString()), ("ErrorCode", "0"), ("UserID", User.Id),
            ("ItemBlob", $"bucket=bucket1|filepath={filePath}|fileName={fileName}|fileid={file.Item.Id}|clientip=127.0.0.1"));
        Assert.False((bool)created["error"]!, created.ToString());
        return file.Item.Id;
    }

    private StoredItem AddItem(Item item, string parentId)
    {
        item.Id = Store.NewId(item is Folder ? "fo" : "fi");
        item.CreationDate = DateTime.UtcNow;
        var stored = new StoredItem { Item = item, ParentId = parentId, OwnerId = User.Id };
        Cloud.Items[item.Id] = stored;
        return stored;
    }

    /// <summary>Runs a worker's Program (its entry point) with the given arguments.</summary>
    public static Task RunProgram(Assembly worker, params string[] args) =>
        worker.EntryPoint!.Invoke(null, [args]) as Task ?? Task.CompletedTask;

    private static string FreeUrl() => "http://127.0.0.1:" + FreePorts.Next() + "/";

    private static void StartIcap(int port)
    {
        string dir = AppContext.BaseDirectory;
        while (!System.IO.File.Exists(Path.Combine(dir, "tests", "icap", "start-icap.sh")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        }
        using var script = Process.Start(new ProcessStartInfo("bash", [Path.Combine(dir, "tests", "icap", "start-icap.sh"), port.ToString()]))!;
        script.WaitForExit();
        Assert.Equal(0, script.ExitCode);
    }

    public void Dispose()
    {
        _standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        // Stops the c-icap that StartIcap started (its pid file is in the script's folder for the port).
        string pidFile = $"/tmp/c-icap-{IcapPort}/c-icap.pid";
        if (System.IO.File.Exists(pidFile) && int.TryParse(System.IO.File.ReadAllText(pidFile).Trim(), out int pid))
        {
            Process.Start("kill", pid.ToString())!.WaitForExit();
        }
        try { Directory.Delete(Root, true); } catch (IOException) { }
        // Loggers of the programs still running in the process may create the logs folder again.
        AppDomain.CurrentDomain.ProcessExit += (_, _) => { try { Directory.Delete(Root, true); } catch (IOException) { } };
    }
}
