using System.Net;
using System.Security.Principal;
using System.ServiceModel;
using CICOHostLibrary;
using CICOHostLibrary.ApiHelpers;
using CICOHostLibrary.BackgroundWorkers;
using CICOHostLibrary.CicoCache;
using CICOHostLibrary.Common;
using CICOHostLibrary.FileLock;
using CICOHostLibrary.Model;
using CICOHostLibrary.PersistenceManager;
using CICOHostLibrary.SystemWrapper;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.Extensions.Logging.Abstractions;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace CICOHost.Tests;

/// <summary>
/// What the check-in/check-out host runs against, set up once per test process: the zone secret in a temporary
/// settings folder (as the service reads it), the service account in the run's own Mono registry, a share folder, the host's own manager wired with a stand-in for the
/// Windows service-account sign-in (LogonUser and impersonation exist only on Windows), and the WCF service opened
/// on net.tcp at 127.0.0.1 as 019 opens it.
/// </summary>
public static class CicoRig
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "cico-host-" + Guid.NewGuid().ToString("n"));
    public static readonly string Share = Path.Combine(Root, "share");
    public static readonly string ZoneSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
    public static readonly ISzcConfiguration Szc;
    public static readonly IApiUtil ApiUtil;
    public static readonly LockInfoFileManager LockInfoFiles;
    public static readonly ICicoManager Manager;
    public static readonly FileProcessor Processor;
    public static readonly string Endpoint;
    private static readonly ServiceHost Host;

    static CicoRig()
    {
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        Directory.CreateDirectory(Share);
        var repo = Path.GetDirectoryName(typeof(CicoRig).Assembly.Location);
        while (!File.Exists(Path.Combine(repo, "Backend.sln")))
        {
            repo = Path.GetDirectoryName(repo);
        }
        // The defaults 019 ships beside itself (not found beside the test runner), with this zone's secret.
        var settings = JObject.Parse(File.ReadAllText(Path.Combine(repo, "019_CICOService", "default.settings.json")));
        settings["storage-center"]["TempData2"] = ZoneSecret.ProtectBase64();
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());
        // The service account the host reads from Mono's registry (README's CIFSConfig values), in a registry of this run's
        // own: the account the tests run as, its password protected as the host expects it.
        Environment.SetEnvironmentVariable("MONO_REGISTRY_PATH", Path.Combine(Root, "registry"));
        using (var cifs = Microsoft.Win32.Registry.LocalMachine.CreateSubKey(Constants.CIFS_REGISTRY_SUBKEY))
        {
            cifs.SetValue(Constants.Domain_Value_Name, Environment.UserDomainName);
            cifs.SetValue(Constants.UserName_Value_Name, Environment.UserName);
            cifs.SetValue(Constants.Password_Value_Name, "service-account-password".ProtectBase64());
        }

        Szc = SzcConfiguration.GetInstance();
        ApiUtil = new ApiUtil(new HttpClientService(), Szc);
        var fileSystem = new FileSystemWrapper(Szc, new ServiceAccountSignInStandIn());
        LockInfoFiles = new LockInfoFileManager(new DnsService().GetLocalIpAddress(), fileSystem, ApiUtil);
        Processor = FileProcessor.GetFileProcessor(LockInfoFiles, ApiUtil);
        var list = new CicoList(Szc, ApiUtil, null, LockInfoFiles, new DnsService());
        Manager = CicoManager.GetInstance(ApiUtil, list, new LockedData(list), Processor, LockInfoFiles, new DnsService(), Szc, fileSystem);

        int port = FreePorts.Next();
        Endpoint = $"net.tcp://127.0.0.1:{port}/Obrotro/StorageCenter/CICOService";
        Host = new ServiceHost(typeof(CICOHostService), new Uri(Endpoint));
        Host.AddServiceEndpoint(typeof(ICICOHostService), new NetTcpBinding(SecurityMode.None), "");
        Host.Open();
    }

    /// <summary>A file on the share with some content.</summary>
    public static string NewFile(string folder = null)
    {
        var dir = Path.Combine(Share, folder ?? Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(dir);
        var path = Path.Combine(dir, "doc.txt");
        File.WriteAllText(path, "content");
        return path;
    }

    /// <summary>A client of the host, as the network-share connector calls it.</summary>
    public static ICICOHostService Client() =>
        new ChannelFactory<ICICOHostService>(new NetTcpBinding(SecurityMode.None), new EndpointAddress(Endpoint)).CreateChannel();

    /// <summary>A request as the connector builds it: the payload encrypted with the zone secret, stamped now (UTC).</summary>
    public static Request Request(object payload, string key = null) => new Request
    {
        EncryptedData = new EncryptionService(NullLogger<EncryptionService>.Instance).Encrypt(JsonConvert.SerializeObject(payload), key ?? ZoneSecret),
        AuthTag = new byte[0],
        InitVector = new byte[0]
    };

    /// <summary>
    /// Stands in for the service-account sign-in (advapi32 LogonUser) and impersonation, which need Windows: the
    /// service account is the account the tests run as.
    /// </summary>
    private sealed class ServiceAccountSignInStandIn : IWinIdentityUtil
    {
        public WindowsIdentity GetServiceAccountIdentity() => WindowsIdentity.GetCurrent();
        public bool IsWindowsIdentityValid(WindowsIdentity windowsIdentity) => windowsIdentity != null;
        public IDisposable ImpersonateServiceAccount() => new NoImpersonation();

        private sealed class NoImpersonation : IDisposable
        {
            public void Dispose()
            {
            }
        }
    }
}
