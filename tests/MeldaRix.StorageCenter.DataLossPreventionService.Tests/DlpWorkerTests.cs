using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.ScanWorkers.Tests;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.DataLossPreventionService.Tests;

public sealed class DlpRig() : ScanRig(13442)
{
    public const string QueueId = "B86DF0CF-0D75-42DD-ACC2-F03E8FAAAD75";
}

/// <summary>The worker run as its Program runs it (the host and its task runner): the data queue, c-icap's content filter.</summary>
public class DlpWorkerTests : IClassFixture<DlpRig>
{
    private readonly DlpRig _rig;

    public DlpWorkerTests(DlpRig rig) => _rig = rig;

    [Fact]
    public async Task ConfidentialFile_IsDeniedByTheIcapContentFilter_ExcludedFileIsAllowedUnscanned()
    {
        _rig.WriteSettings("dlp-service", "dlp-file-scan-task", new JObject
        {
            ["IsEnabled"] = true,
            ["Period"] = "00:10:00",
            ["ExcludedExtensions"] = "log",
            ["IcapReqModUrl"] = $"icap://127.0.0.1:{_rig.IcapPort}/srv_cfg_filter",
            ["IcapClientSettings"] = new JObject { ["IcapResponseTimeout"] = "00:00:30", ["OptionsTTL"] = "00:10:00", ["ReqModHttpVerb"] = "POST" },
            ["QueueSettings"] = new JObject { ["MaxQueueItemsToProcess"] = 10, ["MaxQueueProcessingThreads"] = 2, ["MaxQueueItemRetries"] = 3, ["LockQueueItems"] = true }
        });
        var id = await _rig.Enqueue(DlpRig.QueueId, "data", "plan.docx", "Quarterly plan. CONFIDENTIAL: do not share.");
        var excluded = await _rig.Enqueue(DlpRig.QueueId, "data", "trace.log", "CONFIDENTIAL trace");

        // The host's task runner makes its first run a second after start; the host is stopped once both items are done.
        var program = Program.Main([]);
        int queued = 1;
        for (int i = 0; i < 150 && (_rig.Cloud.Items[id].DlpInfo == null || _rig.Cloud.Items[excluded].DlpInfo == null || queued > 0); i++)
        {
            await Task.Delay(200);
            queued = await _rig.CountItems(DlpRig.QueueId);
        }
        V6Config.ServiceProvider.GetRequiredService<IHostApplicationLifetime>().StopApplication();
        await program;

        Assert.Equal(DlpStatus.Rejected, _rig.Cloud.Items[id].DlpInfo?.Status);
        Assert.Equal(DlpStatus.OK, _rig.Cloud.Items[excluded].DlpInfo?.Status);
        Assert.Equal(0, queued);
    }
}
