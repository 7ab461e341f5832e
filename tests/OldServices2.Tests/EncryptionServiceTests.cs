using System.Text;
using EncryptionService;
using EncryptionService.Helpers;
using EncryptionService.Services;
using EncryptionService.Services.CloudStorageOperations;
using EncryptionService.Wrappers;
using MeldaRix.Libraries.Common.Extensions;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.Model;
using MeldaRix.Libraries.StorageCenter.PathSelection;
using MeldaRix.Libraries.StorageCenter.StaticWrappers;
using MeldaRix.Libraries.StorageCenter.StorageConfig;
using MeldaRix.Libraries.StorageInterfaces.Model;
using Newtonsoft.Json.Linq;

namespace OldServices2.Tests;

/// <summary>
/// The encryption service (003) as mono-service starts it (Program.Main's objects): the zone's listed files in storage are
/// encrypted in place, their plain cloud copies removed, and the batch result reported; a file that is not there is retried
/// until it is given up.
/// </summary>
[Collection("old2")]
public class EncryptionServiceTests
{
    /// <summary>
    /// The same phrase the Rig protects into the storage-center settings as TempData1, so SCData1
    /// below is encrypted with the phrase those settings carry.
    /// </summary>
    private const string PassPhrase = "old2-pass-phrase";
    /// <summary>
    /// The settings file under StorageLocation that holds the start and stop times and the
    /// encryptionServiceDone key the test waits for.
    /// </summary>
    private const string Settings = "EncryptionServiceSettings.txt";
    private readonly Rig _rig;

    public EncryptionServiceTests(Rig rig)
    {
        _rig = rig;
    }

    private sealed class Service : global::EncryptionService.EncryptionService
    {
        /// <summary>
        /// The constructor is private because the single OnPremiseWrapper has to reach the settings
        /// evaluator, the cloud download, the cleanup step and Utils alike; Create builds that one
        /// instance and passes it to all of them.
        /// </summary>
        private Service(OnPremiseWrapper onPremise, ApiHelper api, ConfigServiceWrapper configService, global::EncryptionService.Utils utils)
            : base(new EvaluateEncryptionSettings(api, onPremise, configService, utils), onPremise, api, configService,
                new FileDownloaderService(new WebClientWrapper(null)),
                new CloudStorageOpService(new DownloadCloudFile(onPremise, new CloudStorage(), new IOWrapper()), new ScheduleCloudUpload(new QueueSvcHelpers()),
                    new CleanupUnencryptedCloudFile(onPremise, null, new StorageConfigWrapper())), utils)
        {
        }

        public static Service Create()
        {
            var onPremise = new OnPremiseWrapper();
            return new Service(onPremise, new ApiHelper(), new ConfigServiceWrapper(), new global::EncryptionService.Utils(onPremise));
        }

        /// <summary>
        /// Begin and End expose the protected OnStart and OnStop, so the test drives the service's
        /// life as its host would.
        /// </summary>
        public void Begin() => OnStart(new string[0]);

        public void End() => OnStop();
    }

    private JObject StoredFile(string name, string content)
    {
        string path = Path.Combine(_rig.StorageLocation, "persistentstorage", "bke", "acc1", name.Replace("-", "_"));
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, content);
        // ExecuteSync blocks until the blob exists, so the plain cloud copy is there before the
        // service starts.
        StorageUtils.GetNewCloudStorageProvider().UploadFile(new FileUploadRequest { FilePath = path, BucketName = Rig.Container, Key = "acc1/" + name }).ExecuteSync();
        return new JObject { ["ItemId"] = _rig.Upload(name + ".txt", content), ["AccountId"] = "acc1", ["FilePath"] = "acc1\\" + name, ["PrimaryStorageBasePath"] = @"\\s3\bke" };
    }

    [Fact]
    public void Start_EncryptsTheListedStoredFiles_AndGivesUpOnAFileThatIsNotThere()
    {
        // Mono finds the Windows time zone name the service uses through this folder.
        Environment.SetEnvironmentVariable("TZDIR", Path.Combine(_rig.Repo, "003_EncryptionService", "zoneinfo"));
        const string expiredSecret = "old2-expired-zone-secret";
        _rig.Cloud("POST", $"/sf/v3/Zones({Rig.ZoneId})/ExpiredSecrets", new JObject { ["Secret"] = expiredSecret, ["CreatedDateTimeUTC"] = "2020-01-01T00:00:00Z" });
        // Loads SCKeys.txt, or starts a new one, and writes it back to disk before the service
        // starts.
        var keys = SimpleDatabase.FromDiskOrMakeNew(Path.Combine(_rig.StorageLocation, "SCKeys.txt"));
        keys["initialized"] = "true";
        keys["SCData1"] = OnPremise.EncryptKeyAES("old2-encryption-key", PassPhrase);
        keys["SCData3"] = OnPremise.EncryptKeyAES("true", expiredSecret);
        keys.ToDisk(Path.Combine(_rig.StorageLocation, "SCKeys.txt"));
        OnPremise.StoreKeyOnDisk("startEncryptionService", "true", _rig.StorageLocation, Settings);
        // The window starts an hour ago and ends two hours ahead, in HH:mm: at 10:15 that is
        // "09:15" to "12:15", so the current time falls inside it.
        OnPremise.StoreKeyOnDisk("startTime", DateTime.Now.AddHours(-1).ToString("HH:mm"), _rig.StorageLocation, Settings);
        OnPremise.StoreKeyOnDisk("stopTime", DateTime.Now.AddHours(2).ToString("HH:mm"), _rig.StorageLocation, Settings);
        // The third entry names acc1\fi-gone, for which no file was written; it is the one
        // expected to fail and be given up.
        var files = new JArray(StoredFile("fi-enc1", "first stored file"), StoredFile("fi-enc2", "second stored file"),
            new JObject { ["ItemId"] = "zz-not-stored", ["AccountId"] = "acc1", ["FilePath"] = "acc1\\fi-gone", ["PrimaryStorageBasePath"] = @"\\s3\bke" });
        _rig.Cloud("POST", $"/sf/v3/Zones({Rig.ZoneId})/FileMetadata", files);

        var service = Service.Create();
        service.Begin();
        // End runs in finally, so the service stops even when the 120-second wait fails its
        // assertion.
        try
        {
            Rig.WaitFor(() => OnPremise.ReadKeyFromFile("encryptionServiceDone", _rig.StorageLocation, Settings) == "true", "the encryption did not complete", 120);
        }
        finally
        {
            service.End();
        }

        // The status report is posted by the queue work, which may end after the done key is written.
        JToken report = null;
        Rig.WaitFor(() =>
        {
            // The GET can fail before any report exists, so a WebException counts as not yet; the
            // wait ends when the two counts add up to 3, one for each listed entry.
            try { report = _rig.Cloud("GET", $"/sf/v3/Zones({Rig.ZoneId})/EncryptedFilesStatus"); return (int)report["SuccessCount"] + (int)report["FailureCount"] == 3; }
            catch (System.Net.WebException) { return false; }
        }, "no status report", 30);
        Assert.Equal(2, (int)report["SuccessCount"]);
        Assert.Equal(1, (int)report["FailureCount"]);
        // FailedItems.txt must hold exactly the given-up item id.
        Assert.Equal(new[] { "zz-not-stored" }, File.ReadAllLines(Path.Combine(_rig.StorageLocation, "FailedItems.txt")));
        // Only the encrypted forms are left in the folder, because the plain files are replaced in
        // place.
        var stored = Directory.GetFiles(Path.Combine(_rig.StorageLocation, "persistentstorage", "bke", "acc1"));
        // UseAESEncryptionByDefault is off in these settings: the RC4 form.
        Assert.Equal(new[] { "fi_enc1.s3enc", "fi_enc2.s3enc" }, stored.Select(Path.GetFileName).OrderBy(n => n));
        Assert.All(stored, f => Assert.DoesNotContain("stored file", Encoding.UTF8.GetString(File.ReadAllBytes(f))));
        // The plain cloud copy, uploaded under the hyphenated key, must be gone from the
        // container.
        Assert.False(StorageUtils.GetNewCloudStorageProvider().FileExists(Rig.Container, "acc1/fi-enc1").ExecuteSync<bool>());
    }

    [Fact]
    public void FileEncrypter_AesFileOverOneChunk_ReadsBackEqual()
    {
        string folder = Path.Combine(_rig.Root, "aes-chunks");
        Directory.CreateDirectory(folder);
        // 150000 bytes of the pattern i*7 cut to a byte: i = 40 gives 280, stored as 24.
        var plain = Enumerable.Range(0, 150000).Select(i => (byte)(i * 7)).ToArray();
        File.WriteAllBytes(Path.Combine(folder, "big.bin"), plain);

        // The last argument asks for the AES form; the return value is the encrypted file's name
        // inside folder.
        string name = new FileEncrypter().Encrypt(Path.Combine(folder, "big.bin"), folder, "bke", "acc1", "big", true);

        string path = Path.Combine(folder, name);
        // The key is derived from the same bucket, account and file id that the encrypt call got,
        // plus the encrypted file's path.
        byte[] key = global::StorageCenter.Libraries.Encryption.CreateEncryptionKey("bke", SFPathUtils.MakeKeyEncrPart("acc1", "big"), path);
        using var file = File.OpenRead(path);
        // A read-mode stream decrypts while it is copied, so the test compares the whole plaintext
        // byte for byte.
        using var decrypted = global::StorageCenter.Libraries.Encryption.GetEncryptionObject(file, name, key, global::StorageCenter.EncryptionLibrary.Model.CryptoStreamMode.Read);
        var read = new MemoryStream();
        decrypted.CopyTo(read);
        Assert.Equal(plain, read.ToArray());
    }
}
