/*
 * Runs the uploader worker against the fixture's queue service, azurite and s3rver. Each test
 * writes settings, places files in the cache, starts the worker and enqueues upload items. It then
 * polls until the queue shows the expected outcome and checks the storage and the cache. Deleting
 * the queue first and waiting for it to reappear shows the running task has created it before any
 * item is added.
 */
using Amazon.Runtime;
using Amazon.S3;
using Azure.Storage;
using Azure.Storage.Blobs;
using MeldaRix.StorageCenter.Common.Configuration;

namespace MeldaRix.StorageCenter.CloudStorageUploaderService.Tests;

/// <summary>
/// The uploader task run from the worker's Program against the queue service, azurite and s3rver.
/// </summary>
[Collection("uploader")]
public class CloudStorageUploaderTaskTests(UploaderFixture fx)
{
    /// <summary>
    /// The longest any poll waits; the task's period is one second.
    /// </summary>
    private static readonly TimeSpan Wait = TimeSpan.FromSeconds(60);

    [Fact]
    public async Task Azure_PlainEncryptedAndSplitCacheFiles_AreUploadedThenLeaveTheQueueAndTheCache()
    {
        fx.WriteSettings(StorageProviderType.WindowsAzure, deleteAfterUpload: true, enabled: true);
        var container = new BlobContainerClient(new Uri(fx.AzureEndpoint + "/" + UploaderFixture.AzureContainer),
            new StorageSharedKeyCredential(UploaderFixture.AzureAccount, UploaderFixture.AzureKey));
        await container.CreateIfNotExistsAsync();
        var cached = new[]
        {
            fx.CacheFile("bk1", "acct1", "fiplain", "plain"),
            fx.CacheFile("bk1", "acct1", "fienc.aenc", "encrypted"),
            fx.CacheFile("bk1", "acct1", "ch_1_2_fisplit", "part one"),
            fx.CacheFile("bk1", "acct1", "ch_2_2_fisplit", "part two")
        };

        using (fx.RunWorker())
        {
            await fx.QueueCall("delete", ("qid", UploaderFixture.QueueId));
            Servers.WaitFor(fx.QueueExists, Wait, "the task did not create its queue");
            await fx.AddUploadItem("azplain", "bk1", @"acct1\fiplain");
            // Queued without .aenc, yet the expected blob key is fienc.aenc, so the task has to
            // pick up the encrypted cache file under that suffix.
            await fx.AddUploadItem("azenc", "bk1", @"acct1\fienc");
            // Only the first chunk is queued. Both ch_…_2 blobs are expected, so the task has to
            // find the other part of the split file itself.
            await fx.AddUploadItem("azsplit", "bk1", @"acct1\ch_1_2_fisplit");
            Servers.WaitFor(() => new[] { "azplain", "azenc", "azsplit" }.All(id => fx.QueueItem(id) == null), Wait,
                "the uploaded items were not removed from the queue");
        }

        // The backslashes in the queued paths appear as slashes in the blob keys.
        foreach (var (key, content) in new[] { ("acct1/fiplain", "plain"), ("acct1/fienc.aenc", "encrypted"),
                     ("acct1/ch_1_2_fisplit", "part one"), ("acct1/ch_2_2_fisplit", "part two") })
        {
            Assert.Equal(content, (await container.GetBlobClient(key).DownloadContentAsync()).Value.Content.ToString());
        }
        // DeleteAfterUpload is true here, so every cache file is removed, the unqueued second
        // chunk included.
        Assert.All(cached, path => Assert.False(File.Exists(path)));
    }

    [Fact]
    public async Task S3_AFailedUploadIsUnlockedWithItsErrorCode_AndUploadedOnALaterRun()
    {
        fx.WriteSettings(StorageProviderType.AmazonS3, deleteAfterUpload: false, enabled: true);
        using var s3 = new AmazonS3Client(new BasicAWSCredentials("S3RVER", "S3RVER"),
            new AmazonS3Config { ServiceURL = fx.S3Endpoint, ForcePathStyle = true });
        var cached = fx.CacheFile("bk2", "acct2", "fis3", "s3 content");

        using (fx.RunWorker())
        {
            await fx.QueueCall("delete", ("qid", UploaderFixture.QueueId));
            Servers.WaitFor(fx.QueueExists, Wait, "the task did not create its queue");
            // The bucket does not exist yet, so the upload fails and the item goes back unlocked, marked.
            await fx.AddUploadItem("s3item", "bk2", @"acct2\fis3");
            // The failed item must come back with ErrorCode FailedSave, written as the enum
            // member's name.
            Servers.WaitFor(() => (string?)fx.QueueItem("s3item")?["ErrorCode"] == nameof(UploadError.FailedSave), Wait,
                "the failed item was not unlocked with its error code");
            Assert.True(File.Exists(cached));

            // Once the bucket exists, a later one-second run retries the same item.
            await s3.PutBucketAsync(UploaderFixture.S3Bucket);
            Servers.WaitFor(() => fx.QueueItem("s3item") == null, Wait, "the retried item was not removed from the queue");
        }

        using var stored = await s3.GetObjectAsync(UploaderFixture.S3Bucket, "acct2/fis3");
        Assert.Equal("s3 content", await new StreamReader(stored.ResponseStream).ReadToEndAsync());
        // DeleteAfterUpload is false, so the cache file outlives the upload.
        Assert.True(File.Exists(cached));
    }

    [Fact]
    public async Task DisabledTask_LeavesQueuedItemsAlone()
    {
        fx.WriteSettings(StorageProviderType.WindowsAzure, deleteAfterUpload: true, enabled: false);
        var cached = fx.CacheFile("bk4", "acct4", "fiidle", "idle");

        using (fx.RunWorker())
        {
            // The disabled task never creates its queue, so the test creates it.
            await fx.QueueCall("create", ("qid", UploaderFixture.QueueId), ("name", "CloudUploadQueue"), ("operation", "upload"));
            await fx.AddUploadItem("idle", "bk4", @"acct4\fiidle");
            // Four seconds spans about four one-second periods.
            Thread.Sleep(TimeSpan.FromSeconds(4));

            // Never locked: a lock would have raised the item's version.
            Assert.Equal("1", (string?)fx.QueueItem("idle")?["version"]);
            // Removes the item and the queue so the next test starts with no queue.
            await fx.QueueCall("deleteqitem", ("qid", UploaderFixture.QueueId), ("itemID", "idle"));
            await fx.QueueCall("delete", ("qid", UploaderFixture.QueueId));
        }
        Assert.True(File.Exists(cached));
    }
}
