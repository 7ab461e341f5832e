/*
 * Runs the DLP worker's own Program.Main against a shared scan rig and a local ICAP server whose
 * rule matches the text "CONFIDENTIAL", then checks the verdict stored on each item. The test
 * writes the scan task's settings and enqueues three files. It polls until every item carries
 * DlpInfo and the queue is empty, then stops the host through the container V6Config holds. A file
 * with the word is rejected, a plain file passes, and a .log file passes even though it holds the
 * word, because that extension is excluded from scanning.
 */
using System.Text.RegularExpressions;
using IcapDlpStandIn;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.ScanWorkers.Tests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.DataLossPreventionService.Tests;

/// <summary>
/// IDisposable is listed again so the interface maps to the hiding Dispose below; without that,
/// disposing the fixture through IDisposable would skip the ICAP server.
/// </summary>
public sealed class DlpRig() : ScanRig(null), IDisposable
{
    public const string QueueId = "B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75";

    /// <summary>The DLP server's ICAP service (stubs/IcapDlpStandIn), on a free port.</summary>
    public IcapDlpServer Dlp { get; } = new IcapDlpServer(0, new Regex("CONFIDENTIAL"));

    public new void Dispose()
    {
        Dlp.Dispose();
        base.Dispose();
    }
}

/// <summary>The worker run as its Program runs it (the host and its task runner): the data queue, the DLP stand-in's REQMOD service.</summary>
public class DlpWorkerTests : IClassFixture<DlpRig>
{
    private readonly DlpRig _rig;

    public DlpWorkerTests(DlpRig rig) => _rig = rig;

    [Fact]
    public async Task ConfidentialFile_IsDenied_PlainFileIsAllowed_ThroughIcap_ExcludedFileIsAllowedUnscanned()
    {
        // Period is ten minutes, so only the first run happens within the test's 30 second limit
        // (150 polls of 200 ms). MaxQueueItemsToProcess of 10 lets all three items fit in that one
        // run.
        _rig.WriteSettings("dlp-service", "dlp-file-scan-task", new JObject
        {
            ["IsEnabled"] = true,
            ["Period"] = "00:10:00",
            ["ExcludedExtensions"] = "log",
            ["IcapReqModUrl"] = $"icap://127.0.0.1:{_rig.Dlp.Port}/dlp",
            ["IcapClientSettings"] = new JObject { ["IcapResponseTimeout"] = "00:00:30", ["OptionsTTL"] = "00:10:00", ["ReqModHttpVerb"] = "POST" },
            ["QueueSettings"] = new JObject { ["MaxQueueItemsToProcess"] = 10, ["MaxQueueProcessingThreads"] = 2, ["MaxQueueItemRetries"] = 3, ["LockQueueItems"] = true }
        });
        var id = await _rig.Enqueue(DlpRig.QueueId, "data", "plan.docx", "Quarterly plan. CONFIDENTIAL: do not share.");
        var plain = await _rig.Enqueue(DlpRig.QueueId, "data", "notes.txt", "Meeting notes, nothing to hold back.");
        // This item matches the rule, so an OK status for it shows it was passed by extension and
        // never sent to the ICAP server.
        var excluded = await _rig.Enqueue(DlpRig.QueueId, "data", "trace.log", "CONFIDENTIAL trace");

        // The host's task runner makes its first run a second after start; the host is stopped once all items are done.
        var program = Program.Main([]);
        // Starting at 1 forces at least one count, even if every item already has DlpInfo before
        // the first poll.
        int queued = 1;
        for (int i = 0; i < 150 && (new[] { id, plain, excluded }.Any(x => _rig.Cloud.Items[x].DlpInfo == null) || queued > 0); i++)
        {
            await Task.Delay(200);
            queued = await _rig.CountItems(DlpRig.QueueId);
        }
        // Stopping the lifetime ends the host, so Program.Main returns and the await below
        // completes.
        V6Config.ServiceProvider.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        await program;

        Assert.Equal(DlpStatus.Rejected, _rig.Cloud.Items[id].DlpInfo?.Status);
        Assert.Equal(DlpStatus.OK, _rig.Cloud.Items[plain].DlpInfo?.Status);
        Assert.Equal(DlpStatus.OK, _rig.Cloud.Items[excluded].DlpInfo?.Status);
        // If the loop hit its cap, items may still be queued and this fails.
        Assert.Equal(0, queued);
    }
}
