using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Tests;

/// <summary>
/// The file delete worker's jobs, each run from its Program with only that task switched on.
/// </summary>
public class FileDeleteJobsTests
{
    private const string DeleteQueue = "97AB6A7A-19F3-42D9-8C3E-05FB306415D2";
    private static readonly string[] Tasks = { "delete-queue-producer-task", "delete-queue-processor-task", "disk-space-threshold-cleanup-task" };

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

    private static string LogText() => string.Concat(Directory.GetFiles(CommonAppFolders.LogsFolder, "*.log").Select(f =>
    {
        using var reader = new StreamReader(new FileStream(f, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete));
        return reader.ReadToEnd();
    }));

    /// <summary>The cache file that the site keeps for a cloud path, where the worker looks for it.</summary>
    private static string CacheFile(string sfPath)
    {
        var path = Path.Combine(Servers.Storage, PathSelector.PersistentStorageDirName,
            SFPathUtils.MakeLocalCacheFilenameForSFFilePath(SFPathUtils.StripStorageProvider(sfPath).Trim('\\')));
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        File.WriteAllText(path, "cached");
        return path;
    }

    [Fact]
    public void DiskSpaceCleanup_BelowTheThreshold_ReachesTheCacheCleanup_WhichTheStorageLocationPolicyRefusesOffWindows()
    {
        Servers.WriteStorageCenter(new JObject { ["StorageProvider"] = "WindowsAzure" });
        EnableOnly("disk-space-threshold-cleanup-task", new JObject { ["DiskSpaceDropoutThreshold"] = 1e9, ["CacheCleanupFileThresholdPeriodUnexpected"] = "00:00:00" });
        var cached = CacheFile(@"\azure\bk1\fi0000disk");
        File.SetLastWriteTime(cached, DateTime.Now.AddDays(-10));

        using (Servers.RunWorker(FileDeleteService.Program.Main))
        {
            Servers.WaitFor(() => LogText().Contains("Threshold reached, triggering cleanup") && LogText().Contains("persistent-storage cleanup is blocked"),
                TimeSpan.FromSeconds(30), "the cleanup was not triggered and refused");
        }

        Assert.True(File.Exists(cached));
    }

    [Fact]
    public async Task Processor_DeletesEachQueuedFileFromLocalStorage_AndRemovesItsItem()
    {
        using var backends = new Backends();
        Servers.WriteStorageCenter(backends.StorageCenterSettings());
        EnableOnly("delete-queue-processor-task", new JObject { ["BatchSize"] = 10 });
        await backends.CreateQueue(DeleteQueue, "delete");
        var first = CacheFile(@"\s3\bk3\fi0000first");
        var second = CacheFile(@"\s3\bk3\fi0000second");
        var kept = CacheFile(@"\s3\bk3\fi0000kept");
        await backends.CreateItem(DeleteQueue, "d1", "delete", @"filepath=\s3\bk3\fi0000first|");
        await backends.CreateItem(DeleteQueue, "d2", "delete", @"filepath=\s3\bk3\fi0000second|");

        using (Servers.RunWorker(FileDeleteService.Program.Main))
        {
            Servers.WaitFor(() => !backends.ItemExists(DeleteQueue, "d1").Result && !backends.ItemExists(DeleteQueue, "d2").Result,
                TimeSpan.FromSeconds(30), "the delete items were not removed");
        }

        Assert.False(File.Exists(first));
        Assert.False(File.Exists(second));
        Assert.True(File.Exists(kept));
    }

    [Fact]
    public async Task Producer_PagesTheCloudsCleanupList_IntoTheDeleteQueue()
    {
        using var backends = new Backends();
        var settings = backends.StorageCenterSettings();
        settings["MeldaRixUrl"] = $"http://127.0.0.1:{backends.CloudPort}/";
        Servers.WriteStorageCenter(settings);
        EnableOnly("delete-queue-producer-task",
            new JObject { ["PopulateQueueOnAllNodes"] = true, ["TopLimitItemsPerRequest"] = 100, ["RetrieveInterval"] = "1.00:00:00", ["HttpRequestTimeout"] = 10000 },
            new JObject { ["state.delete-queue-producer-task"] = new JObject { ["StartDate"] = DateTime.Now.AddHours(-1) } });
        await backends.CreateQueue(DeleteQueue, "delete");
        var streamId = await backends.DeletedCloudFile("old.txt");

        using (Servers.RunWorker(FileDeleteService.Program.Main))
        {
            Servers.WaitFor(() => ((JArray)backends.QueueGet($"op=getqitems&qid={DeleteQueue}").Result["value"]!).Count > 0,
                TimeSpan.FromSeconds(30), "nothing reached the delete queue");
        }

        var item = ((JArray)(await backends.QueueGet($"op=getqitems&qid={DeleteQueue}"))["value"]!).First();
        Assert.Contains("filepath=" + streamId, (string)item["DataBlob"]!);
        [Fact]
    public async Task Processor_InAZoneThatKeepsFilesInTheCloud_DeletesTheBlobToo()
    {
        using var backends = new Backends();
        using var azurite = new Azurite();
        var container = await azurite.Container("delete-azure");
        await container.UploadBlobAsync("fi0000cloud", BinaryData.FromString("cloud copy"));
        backends.CloudSettings = new CloudStorageUploaderConfig
        {
            AzureAccountName = Azurite.Account,
            AzureSecretKey = OnPremise.EncryptKeyAES(Azurite.Key, Servers.PassPhrase),
            AzureContainerName = OnPremise.EncryptKeyAES("delete-azure", Servers.PassPhrase),
            AzureEndpointSuffix = azurite.Endpoint
        };
        var settings = backends.StorageCenterSettings();
        settings["StorageProvider"] = "WindowsAzure";
        Servers.WriteStorageCenter(settings);
        EnableOnly("delete-queue-processor-task", new JObject { ["BatchSize"] = 10 });
        await backends.CreateQueue(DeleteQueue, "delete");
        var local = CacheFile(@"\azure\bk3\fi0000cloud");
        await backends.CreateItem(DeleteQueue, "c1", "delete", @"filepath=\azure\bk3\fi0000cloud|");

        using (Servers.RunWorker(FileDeleteService.Program.Main))
        {
            Servers.WaitFor(() => !backends.ItemExists(DeleteQueue, "c1").Result, TimeSpan.FromSeconds(30), "the delete item was not removed");
        }

        Assert.False(File.Exists(local));
        Assert.False((await container.GetBlobClient("fi0000cloud").ExistsAsync()).Value);
    }
}
}
