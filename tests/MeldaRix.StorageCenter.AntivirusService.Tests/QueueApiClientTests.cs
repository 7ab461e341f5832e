/*
 * Creates a queue and one item through the queue service's REST calls. It then checks that
 * QueueApiClient reads the queue and the item, locks the item under the storage center's id and
 * deletes it.
 */
using MeldaRix.Libraries.ScanService;

namespace MeldaRix.StorageCenter.AntivirusService.Tests;

/// <summary>002's queue client against the started queue service (011), as the scan workers use it.</summary>
[Collection("antivirus")]
public class QueueApiClientTests(AntivirusRig rig)
{
    [Fact]
    public async Task ListsLocksAndDeletesItems()
    {
        const string qid = "5B1F7E0C-3A38-4C4E-9D0B-2C1A7F6E8D90";
        await rig.Queue("create", ("qid", qid), ("name", "scan"), ("operation", "scan"));
        await rig.Queue("createqitem", ("qid", qid), ("itemID", "item1"), ("Operation", "scan"),
            ("CreateTimeStamp", "1"), ("ErrorCode", "0"), ("ItemBlob", "fileid=fi1"));
        var client = new QueueApiClient(rig.QueueServiceUrl, "scan", qid, 10, lockQueueItems: true);

        Assert.Equal("scan", client.GetQueue().operation);
        var item = Assert.Single(client.GetQueueItems());
        Assert.Equal("fileid=fi1", item.DataBlob);

        Assert.True(client.LockQueueItem(item));
        // The lock is recorded on the service as the item's LockServerID, which this line reads
        // back.
        Assert.Equal(AntivirusRig.StorageCenterId, client.GetQueueItem("item1").LockServerID);

        client.DeleteQueueItem("item1");
        Assert.Equal(0, await rig.CountItems(qid));
    }
}
