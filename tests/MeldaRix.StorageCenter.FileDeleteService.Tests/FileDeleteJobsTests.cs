/*
 * Runs the file delete worker's Program in-process against test backends, one task at a time. The
 * tests check what the worker does to cache files under the storage folder, to queue items, to
 * blobs and to its state file. EnableOnly writes the settings and state files the worker reads
 * when it starts, so it must run before RunWorker. CacheFile creates the local file that a cloud
 * path maps to. Each test waits on one visible outcome inside the using block, because leaving
 * that block stops the worker. Files that must survive are checked after that.
 */
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Tests;

/// <summary>
/// The file delete worker's jobs, each run from its Program with only that task switched on.
/// </summary>
public class FileDeleteJobsTests
{
    private const string DeleteQueue = "97AB6A7A-19F3-42D9-8C3E-05FB306415D2";
    private static readonly string[] Tasks = { "delete-queue-producer-task", "delete-queue-processor-task", "disk-space-threshold-cleanup-task" };

    /// <summary>
    /// Every known task gets an entry with a one-second period, and only task is enabled. options
    /// are merged into that task's entry alone, so their keys override these defaults. A null state
    /// writes an empty state object, which clears what an earlier test left.
    /// </summary>
    private static void EnableOnly(string task, JObject options, JObject? state = null)
    {
        var settings = new JObject();
        foreach (var t in Tasks)
        {
            settings[t] = new JObject { ["IsEnabled"] = t == task, ["Period"] = "00:00:01" };
        }
        ((JObject)settings[task]!).Merge(options);
        Servers.Write("file-delete-service.settings.json", settings);
        Servers.Write("file-delete-service.state.json", state ?? new JObject());
    }

    /// <summary>The cache file of a cloud path, where the copy worker keeps it (each folder of the path a folder here).</summary>
    private static string CacheFile(string sfPath)
    {
        // Leading backslashes are trimmed before the separators are swapped, so Path.Combine never
        // sees a rooted second part and never drops the storage folder.
        var path = Path.Combine(Servers.Storage, PathSelector.PersistentStorageDirName,
            SFPathUtils.StripStorageProvider(sfPath).Trim('\\').Replace('\\', Path.DirectorySeparatorChar));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // The content is fixed; only the file's existence and its write time matter to these
        // tests.
        File.WriteAllText(path, "cached");
        return path;
    }

    [Fact]
    public async Task DiskSpaceCleanup_BelowTheThreshold_DeletesOldCacheFilesThatTheCloudHolds()
    {
        using var backends = new Backends(settings: _ => new JObject { ["StorageProvider"] = "WindowsAzure" });
        var container = await Azurite.Shared.Container();
        backends.CloudSettings = Azurite.Shared.Settings();
        // The one-day period splits the cache files: the two backdated by ten days exceed it, and
        // the freshly written one does not.
        EnableOnly("disk-space-threshold-cleanup-task", new JObject { ["DiskSpaceDropoutThreshold"] = 1e9, ["CacheCleanupFileThresholdPeriodUnexpected"] = "1.00:00:00" });
        var inCloud = CacheFile(@"\azure\bk1\fi0000incloud");
        var onlyHere = CacheFile(@"\azure\bk1\fi0000onlyhere");
        var recent = CacheFile(@"\azure\bk1\fi0000recent");
        foreach (var old in new[] { inCloud, onlyHere })
        {
            File.SetLastWriteTime(old, DateTime.Now.AddDays(-10));
        }
        // Only inCloud is both old and held in the container. onlyHere is old but has no blob, and
        // recent has a blob but is new, so those two must survive.
        await container.UploadBlobAsync("bk1/fi0000incloud", BinaryData.FromString("cloud copy"));
        await container.UploadBlobAsync("bk1/fi0000recent", BinaryData.FromString("cloud copy"));

        using (Servers.RunWorker(FileDeleteService.Program.Main))
        {
            Servers.WaitFor(() => !File.Exists(inCloud), TimeSpan.FromSeconds(30), "the cached copy was not cleaned up");
        }

        Assert.True(File.Exists(onlyHere));
        Assert.True(File.Exists(recent));
    }

    [Fact]
    public async Task Processor_DeletesEachQueuedFileFromLocalStorage_RemovesItsItem_AndClearsOldTempFiles()
    {
        using var backends = new Backends();
        // A batch size of 10 is more than the two items queued below.
        EnableOnly("delete-queue-processor-task", new JObject { ["BatchSize"] = 10 });
        await backends.CreateQueue(DeleteQueue, "delete");
        var first = CacheFile(@"\s3\bk3\fi0000first");
        var second = CacheFile(@"\s3\bk3\fi0000second");
        var kept = CacheFile(@"\s3\bk3\fi0000kept");
        // Item data is key=value pairs, each ended by a pipe. Only first and second are queued, so
        // kept must stay.
        await backends.CreateItem(DeleteQueue, "d1", "delete", @"filepath=\s3\bk3\fi0000first|");
        await backends.CreateItem(DeleteQueue, "d2", "delete", @"filepath=\s3\bk3\fi0000second|");
        // Download tokens are temp files, cleared after 18 hours.
        var tokens = Directory.CreateDirectory(Path.Combine(Servers.Storage, "tokens")).FullName;
        File.WriteAllText(Path.Combine(tokens, "old.token"), "t");
        // Two days is past the temp-file age, and new.token, just written, is within it.
        File.SetLastWriteTime(Path.Combine(tokens, "old.token"), DateTime.Now.AddDays(-2));
        File.WriteAllText(Path.Combine(tokens, "new.token"), "t");

        using (Servers.RunWorker(FileDeleteService.Program.Main))
        {
            // ItemExists is waited on through Result because WaitFor takes a plain synchronous
            // predicate.
            Servers.WaitFor(() => !backends.ItemExists(DeleteQueue, "d1").Result && !backends.ItemExists(DeleteQueue, "d2").Result
                    && !File.Exists(Path.Combine(tokens, "old.token")),
                TimeSpan.FromSeconds(30), "the delete items were not removed and the temp folders not cleared");
        }

        Assert.False(File.Exists(first));
        Assert.False(File.Exists(second));
        Assert.True(File.Exists(kept));
        Assert.True(File.Exists(Path.Combine(tokens, "new.token")));
        // Each task stamps its state when it runs; the switched-off producer never did.
        var state = Servers.Read("file-delete-service.state.json");
        Assert.NotNull(state["state.delete-queue-processor-task"]?["LastRunTime"]);
        Assert.Null(state["state.delete-queue-producer-task"]?["LastRunTime"]);
    }

    /// <summary>Files a zone stored under bucket bk5 (their cache files here), registered at the stand-in with the
    /// zone's upload notice as the zone sends it; returns their item ids and cache files.</summary>
    private static async Task<(string Id, string Cache)[]> StoredCloudFiles(Backends backends, params string[] filePaths)
    {
        var notification = new MeldaRixUploadNotification { UploadID = "", UserAgent = "StorageCenter", UploadBatchID = "", IsLastFile = true };
        var caches = filePaths.Select(filePath => CacheFile(@"\s3\bk5\" + filePath)).ToArray();
        foreach (var filePath in filePaths)
        {
            notification.Add(new ItemUpload(filePath + ".txt", 6, filePath, ""));
        }
        // The bp metadata names the bucket that the cache paths above use.
        notification.AddMetadata("bp", "bk5");
        var notice = await backends.Cloud.PostAsync(backends.Signed($"http://127.0.0.1:{backends.CloudPort}/storagecenter.aspx?op=uploadcomplete"),
            new StringContent(notification.ToXmlString(), System.Text.Encoding.UTF8, "text/xml"));
        // SavedFiles are paired with caches by position, so the acknowledgement must list the ids
        // in the order the files were added.
        return MeldaRixUploadAcknowledgement.FromXmlString(await notice.Content.ReadAsStringAsync()).SavedFiles.Zip(caches).ToArray();
    }

    [Fact]
    public async Task ProducerAndProcessor_DeleteTheCloudCopiesAndCacheFilesOfTheFilesDeletedInTheCloud_AndClearTheCleanupList()
    {
        using var backends = new Backends(settings: b => new JObject { ["MeldaRixUrl"] = $"http://127.0.0.1:{b.CloudPort}/", ["StorageProvider"] = "WindowsAzure" });
        var container = await Azurite.Shared.Container();
        backends.CloudSettings = Azurite.Shared.Settings();
        EnableOnly("delete-queue-producer-task",
            new JObject { ["PopulateQueueOnAllNodes"] = true, ["TopLimitItemsPerRequest"] = 100, ["RetrieveInterval"] = "1.00:00:00", ["HttpRequestTimeout"] = 10000 },
            new JObject { ["state.delete-queue-producer-task"] = new JObject { ["StartDate"] = DateTime.Now.AddHours(-1) } });
        // The processor entry is added after EnableOnly, which switched on only the producer, so
        // both tasks run in this test.
        var settings = Servers.Read("file-delete-service.settings.json");
        // The pass's cache cleanup (of files the cloud holds) leaves recent files alone.
        settings["delete-queue-processor-task"] = new JObject { ["IsEnabled"] = true, ["Period"] = "00:00:01", ["BatchSize"] = 10, ["CacheCleanupFileThresholdPeriodNormal"] = "30.00:00:00" };
        Servers.Write("file-delete-service.settings.json", settings);
        await backends.CreateQueue(DeleteQueue, "delete");
        // One file at <bucket>\<file id>, one at <bucket>\<account>\<file id>; the cloud copies' keys drop the bucket.
        string[] keys = { "fi0000gone1", "acc5/fi0000gone2", "fi0000stays" };
        // Blob keys use slashes; the notice gets backslashed file paths, so acc5/fi0000gone2 is
        // sent as acc5\fi0000gone2.
        var files = await StoredCloudFiles(backends, keys.Select(k => k.Replace('/', '\\')).ToArray());
        foreach (var key in keys)
        {
            await container.UploadBlobAsync(key, BinaryData.FromString("cloud copy"));
        }
        // Only the first two files are deleted in the cloud; the third keeps its cache file and
        // blob, which is checked at the end.
        foreach (var (id, _) in files.Take(2))
        {
            (await backends.Cloud.DeleteAsync(backends.Signed($"http://127.0.0.1:{backends.CloudPort}/sf/v3/Items({id})"))).EnsureSuccessStatusCode();
        }

        var cleanupList = $"http://127.0.0.1:{backends.CloudPort}/queue.aspx?op=list&id=filecleanup&fmt=json";
        using (Servers.RunWorker(FileDeleteService.Program.Main))
        {
            // The window is acknowledged (op=clear) once its entries are queued.
            Servers.WaitFor(() => !files.Take(2).Any(f => File.Exists(f.Cache)) && !keys.Take(2).Any(k => container.GetBlobClient(k).Exists().Value)
                    && !((JArray)JObject.Parse(backends.Cloud.GetStringAsync(backends.Signed(cleanupList)).Result)["value"]!).Any(),
                TimeSpan.FromSeconds(30), "the cloud's deletions did not reach its copies and the cache");
        }

        Assert.True(File.Exists(files[2].Cache));
        Assert.True((await container.GetBlobClient(keys[2]).ExistsAsync()).Value);
    }

    [Fact]
    public async Task Processor_InAZoneThatKeepsFilesInTheCloud_DeletesTheBlobToo()
    {
        using var backends = new Backends(settings: _ => new JObject { ["StorageProvider"] = "WindowsAzure" });
        var container = await Azurite.Shared.Container();
        // Here the blob key is the bare file id, without the bucket folder that the cache path
        // has.
        await container.UploadBlobAsync("fi0000cloud", BinaryData.FromString("cloud copy"));
        backends.CloudSettings = Azurite.Shared.Settings();
        EnableOnly("delete-queue-processor-task", new JObject { ["BatchSize"] = 10 });
        await backends.CreateQueue(DeleteQueue, "delete");
        var local = CacheFile(@"\azure\bk3\fi0000cloud");
        await backends.CreateItem(DeleteQueue, "c1", "delete", @"filepath=\azure\bk3\fi0000cloud|");

        using (Servers.RunWorker(FileDeleteService.Program.Main))
        {
            // The file and the blob are checked only after the item is gone, so the worker must
            // have deleted both before it removed the item.
            Servers.WaitFor(() => !backends.ItemExists(DeleteQueue, "c1").Result, TimeSpan.FromSeconds(30), "the delete item was not removed");
        }

        Assert.False(File.Exists(local));
        Assert.False((await container.GetBlobClient("fi0000cloud").ExistsAsync()).Value);
    }
}
