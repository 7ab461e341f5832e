/*
 * Runs the cloud storage uploader against the old2 rig. Cache files are written under the storage
 * folder, one upload item per file goes into the queue the service reads, and the test waits until
 * the two items with files are gone. It then checks through the cloud storage provider that the
 * blobs exist under account/name keys, that the local cache files were removed, that the item
 * without a file is still queued, and that the service wrote its OK status to the registry.
 */
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.StorageConfig;

namespace OldServices2.Tests;

/// <summary>The cloud uploader (031) as mono-service starts it: the queue's cache files go to azurite, the monitor writes the status.</summary>
[Collection("old2")]
public class CloudStorageUploaderTests
{
    /// <summary>
    /// Must match the UploadQueueID appSetting that Rig sets, since that is the queue the service
    /// polls.
    /// </summary>
    private const string Queue = "8118EBBD-89F7-4B76-8DDA-9181AE9067F1";
    private readonly Rig _rig;

    public CloudStorageUploaderTests(Rig rig)
    {
        _rig = rig;
    }

    private sealed class Service : CloudStorageUploaderService.CloudStorageUploader
    {
        public void Begin() => OnStart(new string[0]);

        public void End() => OnStop();
    }

    private string CacheFile(string account, string name)
    {
        string path = Path.Combine(_rig.StorageLocation, "persistentstorage", "bk", account, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, "cache " + name);
        return path;
    }

    private void Add(string id, string filepath) =>
        _rig.CreateItem(Queue, id, "upload", $"filename={id}.dat|fileid={id}|filepath={filepath}|bucket=bk|");

    [Fact]
    public void Start_UploadsTheQueuedCacheFiles_KeepsTheOneWithoutAFile_AndWritesTheCloudStatus()
    {
        _rig.CreateQueue(Queue, "upload");
        string first = CacheFile("acc1", "fi_one"), second = CacheFile("acc2", "fi_two");
        // The item names acc1\fi-one with a backslash and a dash; the test expects the upload to
        // read the cache file fi_one and store the blob as acc1/fi-one.
        Add("up1", "acc1\\fi-one");
        Add("up2", "acc2\\fi-two");
        Add("up3", "acc1\\fi-missing");

        var service = new Service();
        service.Begin();
        try
        {
            Rig.WaitFor(() => _rig.Item(Queue, "up1") == null && _rig.Item(Queue, "up2") == null, "the uploads were not completed");
        }
        finally
        {
            service.End();
        }

        var provider = StorageUtils.GetNewCloudStorageProvider();
        Assert.True(provider.FileExists(Rig.Container, "acc1/fi-one").ExecuteSync<bool>());
        Assert.True(provider.FileExists(Rig.Container, "acc2/fi-two").ExecuteSync<bool>());
        // Both local copies are gone after upload, which goes with DeleteAfterUpload set to true
        // in Rig's appSettings.
        Assert.False(File.Exists(first) || File.Exists(second));
        Assert.NotNull(_rig.Item(Queue, "up3"));
        Assert.StartsWith("OK (Last attempt at ", OnPremise.getRegistryValue("CloudSvcStatus"));
    }
}
