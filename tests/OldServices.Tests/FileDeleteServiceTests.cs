using MeldaRix.Libraries.StorageCenter;

namespace OldServices.Tests;

/// <summary>
/// The file cleanup service as mono-service starts it: its delete timer takes the delete queue's items, deletes the
/// files (and every part of a split file) from persistent storage, then runs the cleanup tool over the temp folders.
/// </summary>
[Collection("services")]
public class FileDeleteServiceTests
{
    private const string QueueId = "97AB6A7A-19F3-42D9-8C3E-05FB306415D2";
    private readonly ServicesRig _rig;

    public FileDeleteServiceTests(ServicesRig rig)
    {
        _rig = rig;
        // The lock the queue service records is checked against this machine's storage center id.
        OnPremise.setRegistryValue("StorageCenterID", ServicesRig.StorageCenterId);
        rig.CreateQueue(QueueId, "delete");
    }

    private string Stored(string name, DateTime? written = null, string folder = @"persistentstorage/bucket1/a1")
    {
        string path = Path.Combine(ServicesRig.StorageLocation, folder, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, name);
        File.SetLastWriteTime(path, written ?? DateTime.Now);
        return path;
    }

    private sealed class Service : FileDeleteService.FileCleaner
    {
        public void Start() => OnStart(new string[0]);
        public void Halt() => OnStop();
    }

    private static void RunUntil(Func<bool> condition, string failure)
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

    /// <summary>This run's name for a file (the queue service may keep other runs' items).</summary>
    private static string Id(string name) => name + ServicesRig.RunId;

    [Fact]
    public void DeletePass_DeletesQueuedFilesAndAllTheirParts_ThenOldTempFiles()
    {
        string whole = Stored(Id("fi0001")), part1 = Stored(Id("ch_1_2_fi0002")), part2 = Stored(Id("ch_2_2_fi0002")), kept = Stored(Id("fi0003"));
        string oldToken = Stored("old.tok", DateTime.Now.AddDays(-2), "tokens"), newToken = Stored("new.tok", folder: "tokens");
        _rig.CreateItem(QueueId, Id("fi0001"), "delete", @"filepath=s3\bucket1\a1\" + Id("fi0001"));
        _rig.CreateItem(QueueId, Id("fi0002"), "delete", @"filepath=s3\bucket1\a1\" + Id("ch_1_2_fi0002"));

        RunUntil(() => !_rig.ItemIds(QueueId).Intersect(new[] { Id("fi0001"), Id("fi0002") }).Any() && !File.Exists(oldToken),
            "the queued deletions and the old temp files were not done");

        Assert.False(File.Exists(whole) || File.Exists(part1) || File.Exists(part2));
        Assert.True(File.Exists(kept));
        Assert.True(File.Exists(newToken));
    }

    [Fact]
    public void DeletePass_KeepsAnItemWhosePathLeavesTheStorage_ForARetry()
    {
        string outside = Stored(Id("fi0009"), folder: "persistentstorage");
        _rig.CreateItem(QueueId, Id("fi0009"), "delete", @"filepath=s3\bucket1\..\" + Id("fi0009"));
        string marker = Stored(Id("fi0008"));
        _rig.CreateItem(QueueId, Id("fi0008"), "delete", @"filepath=s3\bucket1\a1\" + Id("fi0008"));

        RunUntil(() => !File.Exists(marker), "the delete pass did not run");

        Assert.Contains(Id("fi0009"), _rig.ItemIds(QueueId));
        Assert.True(File.Exists(outside));
    }
}
