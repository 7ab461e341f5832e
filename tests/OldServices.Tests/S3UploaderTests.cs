/*
 * Drives the S3 uploader service's start-up and its recovery timer against the shared services
 * rig. Each test makes its own queue of recovery items, and each blob carries a recovered flag,
 * the cloud subdomain, an operation id and the zone. The timer is expected to remove finished
 * items (flag 1 or -1), keep pending or unreadable ones, and post a recoverycomplete event for
 * each finished one, which Notices reads back from the cloud's event pipeline. The operation ids
 * that assertions look for carry ServicesRig.RunId, so events left from earlier runs cannot
 * satisfy them.
 */
using MeldaRix.Libraries.StorageCenter;
using Newtonsoft.Json.Linq;

namespace OldServices.Tests;

/// <summary>The S3Uploader service as mono-service starts it: the heartbeat at start, and its recovery timer completing the recovery queue's items.</summary>
[Collection("services")]
public class S3UploaderTests
{
    private readonly ServicesRig _rig;

    public S3UploaderTests(ServicesRig rig)
    {
        _rig = rig;
    }

    private sealed class Service : S3UploaderService.S3Uploader
    {
        public void Start()
        {
            // The recovery timer is static and a stopped service leaves it disposed; a new start makes its own.
            recoveryTimer = null;
            OnStart(new string[0]);
        }

        public void Halt() => ShutdownService();
    }

    private string Blob(int recovered, string opId, string reason = null) =>
        $"recovered={recovered}|subdomain=127.0.0.1:{_rig.CloudHttpsPort}|opid={opId}|zoneid={ServicesRig.ZoneId}|" + (reason == null ? "" : $"reason={reason}|");

    private List<JToken> Notices() => ((JArray)_rig.Cloud("GET", "/sf/v3/EventPipeline")).Where(e => (string)e["Op"] == "recoverycomplete").ToList();

    private void RunUntil(Func<bool> condition, string failure)
    {
        ServicesRig.KeepAppSettings();
        var service = new Service();
        service.Start();
        try
        {
            ServicesRig.WaitFor(condition, failure);
        }
        finally
        {
            service.Halt();
        }
    }

    [Fact]
    public void Start_SendsTheHeartbeat_AndReportsFinishedRecoveries()
    {
        string queue = Guid.NewGuid().ToString().ToUpperInvariant();
        _rig.CreateQueue(queue, "recovery");
        _rig.CreateItem(queue, "done", "recovery", Blob(1, "op1" + ServicesRig.RunId));
        _rig.CreateItem(queue, "failed", "recovery", Blob(-1, "op2" + ServicesRig.RunId, "gone"));
        _rig.CreateItem(queue, "pending", "recovery", Blob(0, "op3"));

        // The wait needs both effects of a start: only the pending item left in the queue, and the
        // heartbeat marked SUCCESS in the registry.
        RunUntil(() => _rig.ItemIds(queue).SequenceEqual(new[] { "pending" }) && OnPremise.getRegistryValue("HeartBeatStatus") == "SUCCESS",
            "the finished recoveries were not completed or no heartbeat was sent");

        // A recovered=1 item is reported with no error and body SUCCESS; a recovered=-1 item is
        // reported with error 1 and its reason as the body.
        Assert.Contains(Notices(), e => (string)e["OpId"] == "op1" + ServicesRig.RunId && (string)e["Error"] == null && (string)e["Body"] == "SUCCESS");
        Assert.Contains(Notices(), e => (string)e["OpId"] == "op2" + ServicesRig.RunId && (string)e["Error"] == "1" && (string)e["Body"] == "gone");
        Assert.Equal(OnPremise.Version, (string)_rig.Cloud("GET", $"/sf/v3/StorageCenters({ServicesRig.StorageCenterId})")["Version"]);
    }

    [Fact]
    public void Recovery_RunsAgain_AfterPassesWithoutConfiguration()
    {
        string queue = Guid.NewGuid().ToString().ToUpperInvariant();
        _rig.CreateQueue(queue, "recovery");
        _rig.CreateItem(queue, "late", "recovery", Blob(1, "op7" + ServicesRig.RunId));
        ServicesRig.KeepAppSettings();
        var service = new Service();
        // Set before Start so the service's first recovery passes run while no configuration can
        // be had.
        _rig.ConfigServiceDown = true;
        try
        {
            service.Start();
            // Recovery passes every second find no configuration while the config service is down.
            Thread.Sleep(3000);
            _rig.ConfigServiceDown = false;
            ServicesRig.WaitFor(() => !_rig.ItemIds(queue).Contains("late"), "the recovery timer stayed off after a pass without configuration");
        }
        finally
        {
            // Cleared again in finally so a failed wait does not leave the config service down for
            // later tests.
            _rig.ConfigServiceDown = false;
            service.Halt();
        }

        Assert.Contains(Notices(), e => (string)e["OpId"] == "op7" + ServicesRig.RunId);
    }

    [Fact]
    public void Recovery_KeepsAnItemWithoutARecoveredFlag_AndNotifiesNothing()
    {
        string queue = Guid.NewGuid().ToString().ToUpperInvariant();
        _rig.CreateQueue(queue, "recovery");
        _rig.CreateItem(queue, "unreadable", "recovery", $"recovered=yes|subdomain=127.0.0.1:{_rig.CloudHttpsPort}|opid=op9" + ServicesRig.RunId + "|zoneid={ServicesRig.ZoneId}|");
        // A readable finished item whose removal shows that a recovery pass has run, so the
        // unreadable item staying cannot just mean the timer had not fired yet.
        _rig.CreateItem(queue, "marker", "recovery", Blob(1, "op8"));

        RunUntil(() => !_rig.ItemIds(queue).Contains("marker"), "the recovery pass did not run");

        // recovered=yes is not a value the pass acts on: the item stays and no event is posted for
        // it.
        Assert.Equal(new[] { "unreadable" }, _rig.ItemIds(queue));
        Assert.DoesNotContain(Notices(), e => (string)e["OpId"] == "op9" + ServicesRig.RunId);
    }
}
