using System.Text;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.StorageCenter.Model;

namespace OldServices2.Tests;

/// <summary>The file copy service (032) as mono-service starts it: "down" items are copied from the stand-in into storage, encrypted.</summary>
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

    private void Add(string id, string fileId, string opId) => _rig.CreateItem(Queue, id, "copy",
        $"subdomain=cloud.old2.test|zoneid={Rig.ZoneId}|opid={opId}|bp=\\s3\\bkc|direction=down|fileid={fileId}|accountid=a0000000-0000-0000-0000-0000000000c2|pid=fotop|filename={id}.txt|");

    [Fact]
    public void Start_CopiesDownItemsIntoStorageEncrypted_AndRetriesAnUnknownFile()
    {
        var keys = SimpleDatabase.FromDiskOrMakeNew(Path.Combine(_rig.StorageLocation, "SCKeys.txt"));
        keys["initialized"] = "true";
        keys["SCData1"] = OnPremise.EncryptKeyAES("old2-encryption-key", PassPhrase);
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
            Rig.WaitFor(() => ((string)_rig.Item(Queue, "cp3")?["DataBlob"] ?? "").Contains("retrycount=1"), "the unknown file was not set to retry");
        }
        finally
        {
            service.End();
        }

        var stored = Directory.GetFiles(Path.Combine(_rig.StorageLocation, "persistentstorage", "bkc"), "*", SearchOption.AllDirectories);
        Assert.Equal(2, stored.Length);
        Assert.All(stored, f => Assert.DoesNotContain("copied file", Encoding.UTF8.GetString(File.ReadAllBytes(f))));
    }
}
