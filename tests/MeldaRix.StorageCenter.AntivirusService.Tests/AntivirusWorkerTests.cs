/*
 * Drives the antivirus worker end to end. AntivirusRig writes the worker's settings for either the
 * ICAP scanner or the clamscan command line. Each test enqueues files on the avpickup queue, runs
 * the worker's Program once with 'tool', then reads each file's virus status from the cloud and
 * counts what is left in the queue. All tests share one rig and one queue, so a test that leaves
 * an item behind removes it itself.
 */
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.AntivirusService;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.ScanWorkers.Tests;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.AntivirusService.Tests;

public sealed class AntivirusRig() : ScanRig(13441)
{
    /// <summary>
    /// The queue the worker drains. QueueApiClientTests uses a different id, so neither test class
    /// sees the other's items.
    /// </summary>
    public const string QueueId = "914DF171-825A-4E0A-B622-384C0778386F";
    public const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    /// <summary>The worker's settings (antivirus-service.settings.json): c-icap's avscan, or clamscan when asked.</summary>
    public void Settings(bool commandLine, string database = "/var/lib/clamav/eicar.hdb", string excluded = "", long maxFileSize = 0) =>
        WriteSettings("antivirus-service", "antivirus-file-scan-task", new JObject
    {
        ["IsEnabled"] = true,
        ["ExcludedExtensions"] = excluded,
        ["MaxFileSize"] = maxFileSize,
        ["Period"] = "00:10:00",
        ["IcapRespModUrl"] = $"icap://127.0.0.1:{IcapPort}/avscan",
        ["UseCommandLineScanner"] = commandLine,
        ["IcapClientSettings"] = new JObject { ["IcapResponseTimeout"] = "00:00:30", ["OptionsTTL"] = "00:10:00", ["ReqModHttpVerb"] = "PUT" },
        ["QueueSettings"] = new JObject { ["MaxQueueItemsToProcess"] = 10, ["MaxQueueProcessingThreads"] = 2, ["MaxQueueItemRetries"] = 3, ["LockQueueItems"] = true },
        ["CommandLineScannerSettings"] = new JObject
        {
            ["FileToRun"] = "/usr/bin/clamscan",
            ["CommandLineParameters"] = "--no-summary -d " + database,
            ["Timeout"] = "00:01:00",
            ["ReturnCodesForCleanFile"] = "0",
            ["ReturnCodesForInfectedFile"] = "1"
        }
    });

    /// <summary>
    /// Reads the status the worker stored on the cloud's item; the cast requires every enqueued id
    /// to name a file.
    /// </summary>
    public FileVirusStatus? VirusStatus(string id) => ((MeldaRix.Api.Models.File)Cloud.Items[id].Item).VirusStatus;
}

/// <summary>
/// Gives every class in the collection one shared AntivirusRig. xUnit runs those classes one after
/// another, so no other test rewrites the settings file while a test is running.
/// </summary>
[CollectionDefinition("antivirus")]
public class AntivirusCollection : ICollectionFixture<AntivirusRig>
{
}

/// <summary>The worker run as its Program runs it once ("tool"): the avpickup queue, the scanner, the cloud's virus status.</summary>
[Collection("antivirus")]
public class AntivirusWorkerTests(AntivirusRig rig)
{
    /// <summary>
    /// The assembly whose Program RunProgram starts.
    /// </summary>
    private static readonly System.Reflection.Assembly Worker = typeof(AntivirusFileScanTask).Assembly;

    [Fact]
    public async Task IcapScan_MarksCleanAndInfectedFiles_AndEmptiesTheQueue()
    {
        rig.Settings(commandLine: false);
        var clean = await rig.Enqueue(AntivirusRig.QueueId, "avpickup", "notes.txt", "nothing to see here");
        var infected = await rig.Enqueue(AntivirusRig.QueueId, "avpickup", "eicar.com", AntivirusRig.Eicar);

        await ScanRig.RunProgram(Worker, "tool");

        Assert.Equal(FileVirusStatus.Ok, rig.VirusStatus(clean));
        Assert.Equal(FileVirusStatus.Infected, rig.VirusStatus(infected));
        // One run handles both items, so none is left in the queue.
        Assert.Equal(0, await rig.CountItems(AntivirusRig.QueueId));
    }

    [Fact]
    public async Task CommandLineScan_MapsClamscanExitCodes()
    {
        rig.Settings(commandLine: true);
        var infected = await rig.Enqueue(AntivirusRig.QueueId, "avpickup", "eicar.txt", AntivirusRig.Eicar);

        await ScanRig.RunProgram(Worker, "tool");

        Assert.Equal(FileVirusStatus.Infected, rig.VirusStatus(infected));
        Assert.Equal(0, await rig.CountItems(AntivirusRig.QueueId));
    }

    [Fact]
    public async Task CommandLineScan_UnmappedExitCode_LeavesTheItemForARetry()
    {
        // clamscan ends with 2 when it cannot load its database; 2 is in neither configured list.
        rig.Settings(commandLine: true, database: "/nonexistent/none.hdb");
        var item = await rig.Enqueue(AntivirusRig.QueueId, "avpickup", "report.txt", "plain text");

        await ScanRig.RunProgram(Worker, "tool");

        Assert.Equal(FileVirusStatus.NotScanned, rig.VirusStatus(item));
        Assert.Equal(1, await rig.CountItems(AntivirusRig.QueueId));
        // Removes the leftover item so the next test's empty-queue check is not thrown off.
        await rig.Queue("deleteqitem", ("qid", AntivirusRig.QueueId), ("itemID", item));
    }

    [Fact]
    public async Task OversizedAndExcludedFiles_AreReportedCleanUnscanned()
    {
        // A MaxFileSize of 50 is below the length of the test string, so the first run must report
        // the file clean without scanning it, even though its content would be flagged.
        rig.Settings(commandLine: false, maxFileSize: 50);
        var oversized = await rig.Enqueue(AntivirusRig.QueueId, "avpickup", "eicar.com", AntivirusRig.Eicar);
        await ScanRig.RunProgram(Worker, "tool");

        // The second settings reset MaxFileSize to 0 and exclude 'BIN; .dat'. Since eicar.bin must
        // come back Ok, the list has to match regardless of case and leading dot, with entries
        // split on ';' and surrounding spaces ignored.
        rig.Settings(commandLine: false, excluded: "BIN; .dat");
        var excluded = await rig.Enqueue(AntivirusRig.QueueId, "avpickup", "eicar.bin", AntivirusRig.Eicar);
        await ScanRig.RunProgram(Worker, "tool");

        Assert.Equal(FileVirusStatus.Ok, rig.VirusStatus(oversized));
        Assert.Equal(FileVirusStatus.Ok, rig.VirusStatus(excluded));
    }

    [Fact]
    public void PeriodEvaluator_RunsTheTaskOnlyWhenEnabledOrOnTheCommandLine()
    {
        var evaluator = new AntivirusFileScanTaskPeriodEvaluator();
        var period = TimeSpan.FromMinutes(1);

        // With neither IsEnabled nor UseCommandLineScanner set, the period is InfiniteTimeSpan and
        // the task never runs on its own.
        Assert.Equal(Timeout.InfiniteTimeSpan, evaluator.EvaluateTaskPeriod(new AntivirusFileScanTaskOptions { Period = period }));
        Assert.Equal(period, evaluator.EvaluateTaskPeriod(new AntivirusFileScanTaskOptions { Period = period, IsEnabled = true }));
        Assert.Equal(period, evaluator.EvaluateTaskPeriod(new AntivirusFileScanTaskOptions { Period = period, UseCommandLineScanner = true }));
    }
}
