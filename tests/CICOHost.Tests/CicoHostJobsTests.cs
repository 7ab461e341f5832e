/*
 * Exercises the check-in/check-out host end to end through the shared CicoRig: locking, querying
 * and unlocking a share file through the manager, folder operations that release only the owner's
 * locks, refresh cleanup of stale lock info, the signed heartbeat, the WCF service over net.tcp,
 * and the key-level locking cache. The tests share the one manager and service CicoRig sets up, so
 * those touching the share each take a fresh folder from NewFile to keep their locks apart.
 */
using CICOHostLibrary.BackgroundWorkers;
using CICOHostLibrary.CicoCache;
using CICOHostLibrary.Common;
using CICOHostLibrary.Model;
using System.Net;
using System.Security.Cryptography;
using System.Text;

namespace CICOHost.Tests;

/// <summary>The host's jobs through its own manager, workers and WCF service.</summary>
public class CicoHostJobsTests
{
    /// <summary>
    /// Owner defaults to "alice" and SFUserId is derived from it, e.g. File(p, "bob") gives Owner
    /// "bob" and SFUserId "u-bob".
    /// </summary>
    private static RequestedFile File(string path, string owner = "alice") =>
        new RequestedFile { FilePath = path, Owner = owner, SFUserId = "u-" + owner };

    [Fact]
    public void LockingAFileHoldsItAndRecordsTheOwner()
    {
        var path = CicoRig.NewFile();

        var item = CicoRig.Manager.LockFile(File(path), false, out var error);

        Assert.Null(error);
        Assert.Equal("alice", item.LockOwner);
        // Opening with FileShare.None must fail while the host keeps its own handle open, which
        // shows the lock is held on disk and not only recorded.
        Assert.Throws<IOException>(() => System.IO.File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose());
        // Exactly one lock-info entry in the file's folder shows the lock was also persisted.
        Assert.Single(CicoRig.LockInfoFiles.GetAllLockInfoForFolderAsync(Path.GetDirectoryName(path)).Result);
    }

    [Fact]
    public void QueryAndListShowTheLock()
    {
        var path = CicoRig.NewFile();
        CicoRig.Manager.LockFile(File(path), false, out _);

        Assert.Equal("alice", CicoRig.Manager.GetLockFile(path).UserName);
        Assert.Contains(path, CicoRig.Manager.GetListOfLockedFile(Path.GetDirectoryName(path)).Keys);
    }

    [Fact]
    public void UnlockingReleasesTheFile()
    {
        var path = CicoRig.NewFile();
        CicoRig.Manager.LockFile(File(path), false, out _);

        Assert.True(CicoRig.Manager.UnlockFile(File(path), false, out var error), error);

        Assert.Null(CicoRig.Manager.GetLockFile(path));
        // This open succeeds only once the host's handle is gone; an IOException here fails the
        // test.
        System.IO.File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public void FolderOperationReleasesTheOwnersLocksAndRefusesOthers()
    {
        var path = CicoRig.NewFile();
        var folder = Path.GetDirectoryName(path);
        CicoRig.Manager.LockFile(File(path), false, out _);

        // "bob" does not own alice's lock, so nothing is released, the status reports it, and the
        // lock entry stays.
        CicoRig.Manager.ReleaseLocksForFolderOps(folder, "bob", out var refused);
        Assert.Equal(CICOStatusCode.LockedByDifferentUser, refused);
        Assert.NotNull(CicoRig.Manager.GetLockFile(path));

        var released = CicoRig.Manager.ReleaseLocksForFolderOps(folder, "alice", out var status);
        Assert.Equal(CICOStatusCode.Success, status);
        Assert.Contains(path, released.Keys);
        // The handle is let go for the move/rename; the lock entry stays, temporarily unlocked.
        System.IO.File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None).Dispose();
    }

    [Fact]
    public void CleanupDropsLockInfoOfFilesNoLongerHeld()
    {
        var path = CicoRig.NewFile();
        var folder = Path.GetDirectoryName(path);
        // Lock info left behind for a file this host no longer holds open.
        Assert.True(CicoRig.LockInfoFiles.AddLockInfoAsync(new CicoItem { FilePath = folder, FileName = "doc.txt", LockOwner = "alice" }).Result);

        // The entry added above names a file the manager never locked, so no handle backs it and
        // the refresh is expected to remove it.
        Assert.True(CicoRig.Processor.ProcessRefresh(folder));

        Assert.Empty(CicoRig.LockInfoFiles.GetAllLockInfoForFolderAsync(folder).Result);
    }

    [Fact]
    public void HeartbeatCallsTheConnectorSigned()
    {
        using (var connector = new HttpListener())
        {
            connector.Prefixes.Add("http://localhost:80/cifs/v3/CICO/");
            connector.Start();
            var heartbeat = HeartBeatThread.GetHeartBeatThread(CicoRig.ApiUtil, CicoRig.Manager, 50);
            // The wait for the first request is set up before the heartbeat starts; the heartbeat
            // is stopped as soon as one arrived or the wait timed out.
            var received = connector.GetContextAsync();
            Task.Run(heartbeat.Start);
            Assert.True(received.Wait(TimeSpan.FromSeconds(20)), "no heartbeat arrived");
            heartbeat.StopSendingHeartBeat();

            var url = received.Result.Request.RawUrl;
            received.Result.Response.Close();
            // Everything before "&h=" is the signed part of the URL; the value after it must equal
            // the URL-encoded Base64 HMAC-SHA256 of that part's UTF-8 bytes, keyed with the
            // Base64-decoded zone secret.
            var signed = url.Substring(0, url.IndexOf("&h=", StringComparison.Ordinal));
            string expected;
            using (var hmac = new HMACSHA256(Convert.FromBase64String(CicoRig.ZoneSecret)))
            {
                expected = Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(signed)));
            }
            Assert.StartsWith("/cifs/v3/CICO/GetHeartBeat?timestamp=", signed);
            // signed.Length + 3 skips the "&h=" marker itself.
            Assert.Equal(expected, WebUtility.UrlDecode(url.Substring(signed.Length + 3)));
        }
    }

    [Fact]
    public void ServiceAnswersOverNetTcp()
    {
        var folder = Path.GetDirectoryName(CicoRig.NewFile());
        var client = CicoRig.Client();

        Assert.True(client.IsAlive(CicoRig.Request(new { TimeStamp = DateTime.UtcNow })).Success);
        var listed = client.GetCheckedOutFiles(CicoRig.Request(new { ParentPath = folder, TimeStamp = DateTime.UtcNow }));
        Assert.True(listed.Success, listed.ErrorMessage);
    }

    [Fact]
    public void ServiceRefusesStaleOrWronglyKeyedRequests()
    {
        var client = CicoRig.Client();

        // A timestamp 121 seconds old must be refused, as must a request encrypted with a random
        // key instead of the zone secret.
        var stale = client.IsAlive(CicoRig.Request(new { TimeStamp = DateTime.UtcNow.AddSeconds(-121) }));
        var badlySigned = client.IsAlive(CicoRig.Request(new { TimeStamp = DateTime.UtcNow }, Convert.ToBase64String(Guid.NewGuid().ToByteArray())));

        Assert.False(stale.Success);
        Assert.False(badlySigned.Success);
    }

    [Fact]
    public void ALockerThatFetchedTheKeyBeforeItWasDroppedStillWaitsForTheKeysHolder()
    {
        var cache = new KeyLevelSafeCacheForLocking();
        var first = new Locker("lockinfo", cache, true);
        first.Enter();
        // Fetched while the key is held, entered only after the holder let go and dropped it.
        var late = new Locker("lockinfo", cache);
        first.Dispose();
        var next = new Locker("lockinfo", cache);
        // next obtains the key anew after first dropped it and enters at once.
        next.Enter();

        var lateEntered = Task.Run(late.Enter);

        // late must not get in while next holds the key; entering within 300 ms would mean two
        // lockers hold it together.
        Assert.False(lateEntered.Wait(300), "two lockers hold the same key");
        next.Dispose();
        // Once next lets go, late is expected to get in.
        Assert.True(lateEntered.Wait(TimeSpan.FromSeconds(10)));
        late.Dispose();
    }
}
