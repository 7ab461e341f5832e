/*
 * Runs the file copy service against the old2 rig in both directions. Down items name a cloud file
 * by id, and each is expected to be copied into the bkc bucket folder in a form where its text
 * cannot be read. An item whose file id the cloud does not know stays queued with retrycount=1 in
 * its blob. The up test switches the storage provider to local storage and writes a 9 MiB random
 * file where the service looks for it. It then waits for the file to appear in the cloud folder
 * and the item to leave the queue, and downloads the file to compare bytes.
 */
using System.Net;
using System.Reflection;
using System.Text;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using Newtonsoft.Json.Linq;

namespace OldServices2.Tests;

/// <summary>The file copy service (032) as mono-service starts it: "down" items are copied from the stand-in into storage, encrypted; "up" items go to it in parts.</summary>
[Collection("old2")]
public class FileCopyTests
{
    private const string Queue = "17CC9C70-0486-4D5E-BD25-42C6F8074482";
    private const string PassPhrase = "old2-pass-phrase";
    private readonly Rig _rig;

    public FileCopyTests(Rig rig)
    {
        _rig = rig;
    }

    private sealed class Service : FileCopyService.FileCopy
    {
        public void Begin() => OnStart(new string[0]);

        public void End() => OnStop();
    }

    /// <summary>
    /// Every down item goes through host cloud.old2.test, which reaches the cloud only through
    /// Rig's proxy tunnel, and targets bucket bkc; only the item id, file id and op id differ
    /// between items.
    /// </summary>
    private void Add(string id, string fileId, string opId) => _rig.CreateItem(Queue, id, "copy",
        $"subdomain=cloud.old2.test|zoneid={Rig.ZoneId}|opid={opId}|bp=\\s3\\bkc|direction=down|fileid={fileId}|accountid=a0000000-0000-0000-0000-0000000000c2|pid=fotop|filename={id}.txt|");

    [Fact]
    public void Start_CopiesDownItemsIntoStorageEncrypted_AndRetriesAnUnknownFile()
    {
        var keys = SimpleDatabase.FromDiskOrMakeNew(Path.Combine(_rig.StorageLocation, "SCKeys.txt"));
        keys["initialized"] = "true";
        keys["SCData1"] = OnPremise.EncryptKeyAES("old2-encryption-key", PassPhrase);
        // SCData5 is set to true encrypted with the pass phrase, the same way as the key in
        // SCData1.
        keys["SCData5"] = OnPremise.EncryptKeyAES("true", PassPhrase);
        keys.ToDisk(Path.Combine(_rig.StorageLocation, "SCKeys.txt"));
        _rig.CreateQueue(Queue, "copy");
        Add("cp1", _rig.Upload("one.txt", "first copied file"), "op1");
        Add("cp2", _rig.Upload("two.txt", "second copied file"), "op2");
        Add("cp3", "fi-not-in-the-cloud", "op3");


        var service = new Service();
        service.Begin();
        try
        {
            Rig.WaitFor(() => _rig.Item(Queue, "cp1") == null && _rig.Item(Queue, "cp2") == null, "the down copies were not completed");
            // Item returns null once the item is gone, so the null-conditional and the
            // empty-string fallback keep the check false instead of throwing.
            Rig.WaitFor(() => ((string)_rig.Item(Queue, "cp3")?["DataBlob"] ?? "").Contains("retrycount=1"), "the unknown file was not set to retry");
        }
        finally
        {
            service.End();
        }

        // Exactly two files are expected: the unknown file never reaches storage.
        var stored = Directory.GetFiles(Path.Combine(_rig.StorageLocation, "persistentstorage", "bkc"), "*", SearchOption.AllDirectories);
        Assert.Equal(2, stored.Length);
        Assert.All(stored, f => Assert.DoesNotContain("copied file", Encoding.UTF8.GetString(File.ReadAllBytes(f))));
    }

    [Fact]
    public void Start_UploadsAnUpItemFromStorageToTheCloudInParts()
    {
        // On local storage the "up" job reads the file from the storage folder (with cloud storage it asks the site's RetrieveSC2SC).
        var options = V6Config.Get<StorageCenterOptions>();
        var provider = typeof(StorageCenterOptions).GetField("_storageProvider", BindingFlags.NonPublic | BindingFlags.Instance);
        // The provider is changed through a private field on the options object that V6Config.Get
        // returns, and set back in finally.
        provider.SetValue(options, StorageProviderType.LocalStorage);
        var content = new byte[9 * 1048576];
        // A fixed seed gives the same 9,437,184 bytes on every run: one full 8 MiB part of
        // 8,388,608 bytes and a 1 MiB rest.
        new Random(32).NextBytes(content);
        // The path is the one MakeLocalCacheFilenameForSFFilePath gives for bucket bku and
        // up1.dat, under the persistent storage folder.
        string local = Path.Combine(_rig.StorageLocation, PathSelector.PersistentStorageDirName, SFPathUtils.MakeLocalCacheFilenameForSFFilePath("bku", "up1.dat"));
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        File.WriteAllBytes(local, content);
        _rig.CreateQueue(Queue, "copy");
        _rig.CreateItem(Queue, "up1", "copy", $"subdomain=cloud.old2.test|zoneid={Rig.ZoneId}|opid=op4|bp=\\s3\\bku|direction=up|filepath=up1.dat|pid=fotop|filename=up1.dat|uploadedsize=0|");

        // 9 MB in 8 MB parts: fewer parts than the uploader's 4 threads, so it posts 4 parts, then finishes.
        JToken Uploaded() => _rig.Cloud("GET", "/sf/v3/Items(fotop)/Children")["value"].SingleOrDefault(i => (string)i["Name"] == "up1.dat");
        var service = new Service();
        service.Begin();
        try
        {
            // The cloud first: the site's getqitem can fail while the upload's progress rewrites the item.
            Rig.WaitFor(() => Uploaded() != null, "the up copy did not reach the cloud", 120);
            Rig.WaitFor(() => _rig.Item(Queue, "up1") == null, "the up copy was not completed");
        }
        finally
        {
            service.End();
            // WindowsAzure is the provider Rig writes into the settings, so later tests in the
            // collection see the provider they expect.
            provider.SetValue(options, StorageProviderType.WindowsAzure);
        }

        var file = Uploaded();
        // redirect=false makes the download call answer with JSON holding the link rather than
        // redirecting.
        string link = (string)_rig.Cloud("GET", $"/sf/v3/Items({file["Id"]})/Download?redirect=false")["DownloadUrl"];
        using (var client = new WebClient())
        {
            Assert.Equal(content, client.DownloadData(link));
        }
    }
}
