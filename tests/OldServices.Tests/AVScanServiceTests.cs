/*
 * Runs the AV scan service inside the test process and checks what it reports to the cloud for
 * each queued file. Enqueue puts a cloud file and, unless told not to, its stored copy in place,
 * then adds one sfmeta item per file to the shared queue. RunUntilScanned starts the service,
 * polls until none of those items is left in the queue, and stops it. The verdict is read back as
 * the cloud item's VirusStatus, so a test passes only when the service both took its items and
 * wrote the status.
 */
namespace OldServices.Tests;

/// <summary>The scan service as mono-service starts it: its timer takes the sfmeta queue, scans through c-icap and reports to the cloud.</summary>
[Collection("services")]
public class AVScanServiceTests
{
    private const string QueueId = "00000000-0000-0000-0000-000000000000";
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";
    private readonly ServicesRig _rig;

    public AVScanServiceTests(ServicesRig rig)
    {
        _rig = rig;
        // xUnit builds a new instance for every test, so this queue creation runs before each test
        // against the collection's shared rig.
        rig.CreateQueue(QueueId, "sfmeta");
    }

    private sealed class Service : AVScanService.AVScanService
    {
        public void Start() => OnStart(new string[0]);
        public void Halt() => OnStop();
    }

    /// <summary>A file in the cloud with its content in persistent storage (or not), queued for a scan.</summary>
    private string Enqueue(string fileName, string content, bool stored = true)
    {
        string id = _rig.Upload(fileName, content);
        // The file is written as id_fileName while the item's filepath says id-fileName; the tests
        // expect the service to find the stored copy under the underscore form.
        string local = Path.Combine(ServicesRig.StorageLocation, "persistentstorage", "bucket1", "a1", id + "_" + fileName);
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        if (stored)
        {
            File.WriteAllText(local, content);
        }
        _rig.CreateItem(QueueId, id, "sfmeta", $"bucket=bucket1|filepath=a1/{id}-{fileName}|fileName={fileName}|fileid={id}|clientip=127.0.0.1", _rig.UserId);
        return id;
    }

    private string VirusStatus(string id) => (string)_rig.Cloud("GET", $"/sf/v3/Items({id})")["VirusStatus"];

    private void RunUntilScanned(params string[] ids)
    {
        ServicesRig.KeepAppSettings();
        var service = new Service();
        service.Start();
        try
        {
            // An item leaving the queue only shows that it was taken; the callers' VirusStatus
            // checks show the result.
            ServicesRig.WaitFor(() => !_rig.ItemIds(QueueId).Intersect(ids).Any(), "the scan queue items were not taken");
        }
        finally
        {
            service.Halt();
        }
    }

    [Fact]
    public void Scan_ReportsCleanAndInfectedFilesToTheCloud()
    {
        string clean = Enqueue("notes.txt", "nothing to see here");
        string infected = Enqueue("eicar.com", Eicar);

        RunUntilScanned(clean, infected);

        Assert.Equal("Ok", VirusStatus(clean));
        Assert.Equal("Infected", VirusStatus(infected));
    }

    [Fact]
    public void Scan_DropsAnItemWhoseFileIsNotInStorage_Unscanned()
    {
        // The item is queued with no file in storage, so the scan has nothing to read; NotScanned
        // is expected even though the cloud copy holds content that is otherwise reported as
        // Infected.
        string missing = Enqueue("gone.com", Eicar, stored: false);

        RunUntilScanned(missing);

        Assert.Equal("NotScanned", VirusStatus(missing));
    }
}
