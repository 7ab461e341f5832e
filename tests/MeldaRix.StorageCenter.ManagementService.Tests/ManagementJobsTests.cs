/*
 * Runs the management worker's Program with one task switched on and checks what that task leaves
 * behind. That can be zipped logs, recovery notices at the cloud API's event pipeline, the
 * monitoring state with a storage center record, or a request to the primary configuration
 * service. EnableOnly rewrites the settings file and deletes the state file, so any state read
 * afterwards comes from this run alone. The recovery test sends the worker's cloud calls through
 * TlsFront as an HTTPS proxy. For that it sets a process-wide certificate callback and clears it
 * in finally.
 */
using System.IO.Compression;
using System.Net;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.FileCopyService.Tests;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Tests;

/// <summary>
/// The management worker's jobs, each run from its Program with only that task switched on.
/// </summary>
public class ManagementJobsTests
{
    private static readonly string[] Tasks = { "file-recovery-task", "monitoring-task", "logs-archiver-task", "settings-sync-task" };

    private static void EnableOnly(string task)
    {
        var settings = new JObject();
        foreach (var t in Tasks)
        {
            settings[t] = new JObject { ["IsEnabled"] = t == task, ["Period"] = "00:00:01" };
        }
        Servers.Write("management-service.settings.json", settings);
        File.Delete(Path.Combine(Servers.Configs, "management-service.state.json"));
    }

    /// <summary>
    /// Null while the monitoring task has not run, because EnableOnly removed the state file.
    /// </summary>
    private static JToken? MonitoringState() => Servers.Read("management-service.state.json")["state.monitoring-task"];

    [Fact]
    public void LogsArchiver_ZipsEachPastDate_KeepsTodaysLogs_AndDisabledTasksStayIdle()
    {
        Servers.WriteStorageCenter();
        EnableOnly("logs-archiver-task");
        var logs = CommonAppFolders.LogsFolder;
        // Today's file takes the current date, so it is never a past date and must stay unzipped.
        var today = Path.Combine(logs, $"other-{DateTime.Now:yyyy-MM-dd}.log");
        // One past date has two files, one with a .1 suffix, so that date's zip must hold both.
        // The other past date gets its own zip.
        File.WriteAllText(Path.Combine(logs, "other-2020-01-01.log"), "a");
        File.WriteAllText(Path.Combine(logs, "other-2020-01-01.1.log"), "b");
        File.WriteAllText(Path.Combine(logs, "other-2020-01-02.log"), "c");
        File.WriteAllText(today, "today");

        using (Servers.RunWorker(ManagementService.Program.Main))
        {
            // Waits for the later date's zip and for the earlier date's log to be gone, then opens
            // the earlier date's zip.
            Servers.WaitFor(() => File.Exists(Path.Combine(logs, "archive", "logs-2020-01-02.zip")) && !File.Exists(Path.Combine(logs, "other-2020-01-01.log")),
                TimeSpan.FromSeconds(30), "the old logs were not archived");
        }

        using (var zip = ZipFile.OpenRead(Path.Combine(logs, "archive", "logs-2020-01-01.zip")))
        {
            Assert.Equal(new[] { "other-2020-01-01.1.log", "other-2020-01-01.log" }, zip.Entries.Select(e => e.FullName).OrderBy(n => n));
        }
        Assert.True(File.Exists(today));
        // For that date only the zip remains in the archive folder, with no folder of the same
        // name.
        Assert.False(Directory.Exists(Path.Combine(logs, "archive", "logs-2020-01-01")));
        // The monitoring task writes its state on every run; switched off, it never ran.
        Assert.Null(MonitoringState());
    }

    [Fact]
    public async Task FileRecovery_NotifiesTheCloudOfFinishedRecoveries_AndRemovesOnlyThoseItems()
    {
        var cloudPort = Servers.FreePort();
        // The proxy named in the settings below is TlsFront, which ends the TLS and forwards the
        // plain bytes to cloudPort.
        using var front = new TlsFront(cloudPort);
        using var backends = new Backends(cloudPort, _ => new JObject
        {
            ["Proxy"] = new JObject { ["IsEnabled"] = true, ["Address"] = "127.0.0.1", ["Port"] = front.Port, ["BypassOnLocal"] = false }
        });
        EnableOnly("file-recovery-task");
        // Accepts only the proxy's own certificate, compared by hash string. ServicePointManager
        // is process-wide, so the finally block resets the callback.
        ServicePointManager.ServerCertificateValidationCallback = (_, certificate, _, _) =>
            certificate != null && certificate.GetCertHashString() == front.Certificate.GetCertHashString();
        try
        {
            const string queue = "5B0C6C3E-7A51-4C8E-9D6B-2E6F7C1A0D42";
            await backends.CreateQueue(queue, "recovery");
            // The recovered field takes 1, -1, 0 and a non-number; each item has its own op id so
            // the notices can be matched to items.
            await backends.CreateItem(queue, "done", "recovery", $"recovered=1|subdomain=acme.meldarix.test|opid=op1|zoneid={Servers.ZoneId}|");
            await backends.CreateItem(queue, "failed", "recovery", $"recovered=-1|subdomain=acme.meldarix.test|opid=op2|zoneid={Servers.ZoneId}|reason=gone|");
            await backends.CreateItem(queue, "pending", "recovery", $"recovered=0|subdomain=acme.meldarix.test|opid=op3|zoneid={Servers.ZoneId}|");
            await backends.CreateItem(queue, "garbled", "recovery", $"recovered=x|subdomain=acme.meldarix.test|opid=op4|zoneid={Servers.ZoneId}|");

            using (Servers.RunWorker(ManagementService.Program.Main))
            {
                Servers.WaitFor(() => !backends.ItemExists(queue, "done").Result && !backends.ItemExists(queue, "failed").Result,
                    TimeSpan.FromSeconds(30), "the finished recoveries were not removed");
            }

            // Only 1 and -1 are final; anything else, even an unreadable value, stays queued for a later run.
            Assert.True(await backends.ItemExists(queue, "pending"));
            Assert.True(await backends.ItemExists(queue, "garbled"));
            var events = JArray.Parse(await backends.Cloud.GetStringAsync(backends.Signed($"http://127.0.0.1:{backends.CloudPort}/sf/v3/EventPipeline")));
            var notices = events.Where(e => (string?)e["Op"] == "recoverycomplete").ToList();
            // A finished recovery's notice has no Error; the failed one carries Error 1.
            Assert.Contains(notices, e => (string?)e["OpId"] == "op1" && (string?)e["Error"] == null);
            Assert.Contains(notices, e => (string?)e["OpId"] == "op2" && (string?)e["Error"] == "1");
        }
        finally
        {
            ServicePointManager.ServerCertificateValidationCallback = null;
        }
    }
    [Fact]
    public async Task Monitoring_ChecksConfigurationZoneHealthAndCloudReach_SendsTheHeartbeat_AndReachesTheStorage()
    {
        using var backends = new Backends(settings: b => new JObject
        {
            ["MeldaRixUrl"] = $"http://127.0.0.1:{b.CloudPort}/",
            ["StorageCenterUrl"] = b.ConfigServiceUrl,
            ["StorageUserName"] = "storeuser",
            ["StorageTempData"] = "store-password".ProtectBase64(),
            ["IsEnabled"] = true
        });
        EnableOnly("monitoring-task");
        var api = $"http://127.0.0.1:{backends.CloudPort}/sf/v3";
        (await backends.Cloud.PostAsync(backends.Signed($"{api}/StorageCenters"), new StringContent(new JObject { ["Id"] = "sctest" }.ToString()))).EnsureSuccessStatusCode();

        using (Servers.RunWorker(ManagementService.Program.Main))
        {
            // ReportedAt is the field awaited as the sign that the monitoring run wrote its check
            // results.
            Servers.WaitFor(() => MonitoringState()?["ReportedAt"] != null, TimeSpan.FromSeconds(30), "the monitoring state was not written");
        }

        var state = MonitoringState()!;
        Assert.Equal("Ok", (string?)state["ConfigurationCheck"]?["Result"]);
        Assert.Equal("Ok", (string?)state["StorageCenterHealthCheck"]?["Result"]);
        Assert.Equal("Ok", (string?)state["MeldaRixConnectionCheck"]?["Result"]);
        Assert.Equal("Ok", (string?)state["MeldaRixStatusReportingCheck"]?["Result"]);
        // Local storage: no cloud provider to probe.
        Assert.Equal("Warning", (string?)state["CloudUploaderStatusCheck"]?["Result"]);
        // Mapping the SMB share with a password needs Windows' networking API; off Windows the share is a mounted path,
        // which is only checked for reach.
        Assert.Equal("Ok", (string?)state["StorageConnectionCheck"]?["Result"]);
        var record = JObject.Parse(await backends.Cloud.GetStringAsync(backends.Signed($"{api}/StorageCenters(sctest)")));
        Assert.NotNull(record["Insights"]);
    }

    [Fact]
    public void SettingsSync_PullsTheZoneSettingsFromThePrimaryConfigService()
    {
        using var backends = new Backends(settings: _ => new JObject { ["ConfigServiceUrl"] = "http://127.0.0.1:9/" });
        Servers.Write("configuration-service.settings.json", new JObject { ["configuration-service"] = new JObject { ["RequestToPrimaryTimeout"] = "00:00:30" } });
        EnableOnly("settings-sync-task");

        using (Servers.RunWorker(ManagementService.Program.Main))
        {
            // Passes as soon as the backends have counted one zone configuration request; the
            // reply is not checked.
            Servers.WaitFor(() => backends.ZoneConfigRequests > 0, TimeSpan.FromSeconds(30), "the primary was not asked");
        }
    }
}
