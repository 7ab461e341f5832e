using System.Diagnostics;
using System.Net;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Microsoft.Extensions.Configuration;
using Newtonsoft.Json.Linq;

namespace OldServices.Tests;

/// <summary>
/// The file cleanup service's jobs that follow the cloud, as mono-service starts it: the producer pages the cloud's
/// file-cleanup list into the delete queue, whose delete pass removes the files deleted in the cloud from the cache and
/// the zone's cloud storage; the disk-space check clears the old cache files that the cloud holds when free space is
/// under the threshold.
/// </summary>
[Collection("services")]
public class FileDeleteCloudTests : IClassFixture<FileDeleteCloudTests.Azurite>
{
    private const string QueueId = "97AB6A7A-19F3-42D9-8C3E-05FB306415D2";
    private readonly ServicesRig _rig;
    private readonly Azurite _azurite;

    public FileDeleteCloudTests(ServicesRig rig, Azurite azurite)
    {
        _rig = rig;
        _azurite = azurite;
        OnPremise.setRegistryValue("StorageCenterID", ServicesRig.StorageCenterId);
        rig.CreateQueue(QueueId, "delete");
    }

    private sealed class Service : FileDeleteService.FileCleaner
    {
        public void Start() => OnStart(new string[0]);
        public void Halt() => OnStop();
    }

    /// <summary>Runs the service with these appSettings added until the condition holds.</summary>
    private static void RunUntil(Func<bool> condition, string failure, params string[] appSettings)
    {
        ServicesRig.KeepAppSettings();
        var system = typeof(System.Configuration.ConfigurationManager).GetProperty("ConfigurationSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
        var settings = ((System.Configuration.Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system)).AppSettings.Settings;
        for (int i = 0; i < appSettings.Length; i += 2)
        {
            settings.Add(appSettings[i], appSettings[i + 1]);
        }
        var service = new Service();
        try
        {
            service.Start();
            ServicesRig.WaitFor(condition, failure);
        }
        finally
        {
            service.Halt();
            for (int i = 0; i < appSettings.Length; i += 2)
            {
                settings.Remove(appSettings[i]);
            }
        }
    }

    /// <summary>azurite, the zone's cloud storage while a test switches it on; one for the class, since the library keeps
    /// the cloud settings it first reads.</summary>
    public sealed class Azurite : IDisposable
    {
        public const string Account = "devstoreaccount1", Container = "old-services";
        public const string Key = "Eby8vdM02xNOcqFlqUwJPLlmEtlCDXJ1OUzFT50uSRZ6IFsuFq2UVErCz4I6tq/K1SZFPTOtr/KBHBeksoGMGw==";
        public int Port { get; } = ServicesRig.FreePort();
        private readonly Process _process;

        public Azurite()
        {
            _process = Process.Start(new ProcessStartInfo("azurite-blob",
                $"--blobHost 127.0.0.1 --blobPort {Port} --location {ServicesRig.Root}/azurite --silent --skipApiVersionCheck") { UseShellExecute = false, RedirectStandardOutput = true });
        }

        public void Dispose()
        {
            try { _process.Kill(); } catch (InvalidOperationException) { }
        }
    }

    /// <summary>
    /// Runs the body in a zone that keeps its files in the cloud (azurite): its storage provider, and the rig's config
    /// service handing out the cloud storage settings besides the storage center's.
    /// </summary>
    private void InCloudZone(Action<Azure.Storage.Blobs.BlobContainerClient> body)
    {
        string settingsFile = Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json");
        string rigSettings = File.ReadAllText(settingsFile);
        var configRoot = (IConfigurationRoot)V6Config.ServiceProvider.GetService(typeof(IConfiguration));
        string passPhrase = OnPremise.GetPassPhraseFromRegistry();
        var cloudFields = new JObject
        {
            ["AzureAccountName"] = Azurite.Account,
            ["AzureSecretKey"] = OnPremise.EncryptKeyAES(Azurite.Key, passPhrase),
            ["AzureContainerName"] = OnPremise.EncryptKeyAES(Azurite.Container, passPhrase),
            ["AzureEndpointSuffix"] = $"http://127.0.0.1:{_azurite.Port}/{Azurite.Account}"
        };
        try
        {
            _rig.ConfigAnswer.Merge(cloudFields);
            var settings = JObject.Parse(rigSettings);
            settings["storage-center"]["StorageProvider"] = "WindowsAzure";
            File.WriteAllText(settingsFile, settings.ToString());
            configRoot.Reload();
            ServicesRig.WaitFor(OnPremise.IsCloudStorageEnabled, "the storage provider was not read");
            var blobs = new Azure.Storage.Blobs.BlobContainerClient(new Uri($"http://127.0.0.1:{_azurite.Port}/{Azurite.Account}/{Azurite.Container}"),
                new Azure.Storage.StorageSharedKeyCredential(Azurite.Account, Azurite.Key));
            ServicesRig.WaitFor(() => { try { using (new System.Net.Sockets.TcpClient("127.0.0.1", _azurite.Port)) return true; } catch (System.Net.Sockets.SocketException) { return false; } },
                "azurite did not start");
            blobs.CreateIfNotExists();
            body(blobs);
        }
        finally
        {
            File.WriteAllText(settingsFile, rigSettings);
            configRoot.Reload();
            foreach (var field in cloudFields.Properties())
            {
                _rig.ConfigAnswer.Remove(field.Name);
            }
        }
    }

    private static string CacheFile(string bucket, string name, DateTime written)
    {
        string path = Path.Combine(ServicesRig.StorageLocation, "persistentstorage", bucket, name);
        Directory.CreateDirectory(Path.GetDirectoryName(path));
        File.WriteAllText(path, name);
        File.SetLastWriteTime(path, written);
        return path;
    }

    [Fact]
    public void Producer_QueuesTheFilesDeletedInTheCloud_AndTheDeletePassDeletesExactlyThoseHereAndInTheCloud()
    {
        // Files a zone stored under one bucket (one of them in an account's folder) and in the cloud (keys without the
        // bucket), registered at the stand-in by the zone's upload notice.
        string bucket = "bk" + ServicesRig.RunId;
        string[] names = { "fi1" + ServicesRig.RunId, "acc/fi2" + ServicesRig.RunId, "fi3" + ServicesRig.RunId };
        string[] caches = names.Select(n => CacheFile(bucket, n, DateTime.Now)).ToArray();
        var notification = new MeldaRixUploadNotification { UploadID = "", UserAgent = "StorageCenter", UploadBatchID = "", IsLastFile = true };
        foreach (string name in names)
        {
            notification.Add(new ItemUpload(name + ".txt", name.Length, name.Replace('/', '\\'), ""));
        }
        notification.AddMetadata("bp", bucket);
        string notice = "/storagecenter.aspx?op=uploadcomplete&zoneid=" + ServicesRig.ZoneId;
        using (var hmac = new HMACSHA256(Convert.FromBase64String(_rig.ZoneSecret)))
        using (var client = new WebClient())
        {
            notice += "&h=" + Uri.EscapeDataString(Convert.ToBase64String(hmac.ComputeHash(Encoding.UTF8.GetBytes(notice))));
            string ack = Encoding.UTF8.GetString(client.UploadData(_rig.CloudUrl.TrimEnd('/') + notice, Encoding.UTF8.GetBytes(notification.ToXmlString())));
            foreach (string id in MeldaRixUploadAcknowledgement.FromXmlString(ack).SavedFiles.Take(2))
            {
                _rig.Cloud("DELETE", "/sf/v3/Items(" + id + ")");
            }
        }
        // The producer reads the list from an hour back.
        OnPremise.setRegistryValue("DeleteSvcStartTicks", DateTime.Now.AddHours(-1).Ticks.ToString());

        InCloudZone(blobs =>
        {
            foreach (string name in names)
            {
                blobs.UploadBlob(name, BinaryData.FromString(name));
            }

            // The pass's cache cleanup (of files the cloud holds) leaves recent files alone.
            RunUntil(() => !Enumerable.Range(0, 2).Any(i => File.Exists(caches[i]) || blobs.GetBlobClient(names[i]).Exists().Value),
                "the files deleted in the cloud were not deleted here and in the zone's cloud storage",
                "ProducerTimerInterval", "00:00:01", "ProducerRunOnAllNodes", "1", "CacheCleanupFileThresholdPeriodNormal", "720");

            Assert.True(blobs.GetBlobClient(names[2]).Exists().Value);
        });
        Assert.True(File.Exists(caches[2]));
    }

    [Fact]
    public void DiskSpaceCheck_UnderTheThreshold_DeletesOldCacheFilesThatTheCloudHolds()
    {
        string bucket = "bd" + ServicesRig.RunId;
        string inCloud = CacheFile(bucket, "fi" + ServicesRig.RunId + "c", DateTime.Now.AddDays(-3));
        string onlyHere = CacheFile(bucket, "fi" + ServicesRig.RunId + "h", DateTime.Now.AddDays(-3));
        InCloudZone(blobs =>
        {
            blobs.UploadBlob(bucket + "/" + Path.GetFileName(inCloud), BinaryData.FromString("cloud copy"));
            // The free space is read from the storage location's volume.
            OnPremise.setRegistryValue("StorageLocation", ServicesRig.StorageLocation);

            RunUntil(() => !File.Exists(inCloud), "the old cache file that the cloud holds was not deleted",
                "CheckSizeThreasholdTimer", "1", "DiskSpaceDropoutThresholdGB", "1000000", "CacheCleanupFileThreasholdPeriodUnexpected", "24");
        });
        Assert.True(File.Exists(onlyHere));
    }
}
