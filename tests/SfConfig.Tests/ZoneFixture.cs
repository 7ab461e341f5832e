using System.Collections;
using System.Management.Automation;
using System.Net;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json.Linq;

namespace SfConfig.Tests;

[CollectionDefinition("Zone")]
public class ZoneCollection : ICollectionFixture<ZoneFixture>
{
}

/// <summary>
/// A primary zone controller of zone "zone1" (the configuration site on a free loopback port, its config-service
/// API under /configservice/, with the cloud-API stand-in), settings written into a temporary common folder,
/// and the modules run in a PowerShell runspace of this process.
/// </summary>
public sealed class ZoneFixture : IDisposable
{
    public const string PassPhrase = "Zone-Test-1!";
    public const string ZoneId = "zone1";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "sfconfig-" + Guid.NewGuid().ToString("n"));
    public string BaseUrl { get; }
    public string MeldaRixUrl { get; }

    private readonly WebApplicationFactory<MeldaRix.StorageCenter.Web.Configuration.Program> _site;
    private readonly WebApplication _standIn;

    public ZoneFixture()
    {
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        Directory.CreateDirectory(Path.Combine(Root, "storage"));
        Directory.CreateDirectory(Path.Combine(Root, "replay"));

        MeldaRixUrl = "http://127.0.0.1:" + FreePort() + "/";
        _standIn = CloudApiStandIn.StandInApp.Build(["--urls", MeldaRixUrl, "--StandIn:ZoneId", ZoneId]);
        _standIn.StartAsync().GetAwaiter().GetResult();

        int port = FreePort();
        BaseUrl = "http://127.0.0.1:" + port + "/";
        WriteSettings("storage-center", new Dictionary<string, object>
        {
            ["StorageCenterId"] = "sc1",
            ["ZoneId"] = ZoneId,
            ["ConfigServiceUrl"] = BaseUrl + "configservice/",
            ["PrimaryConfigServiceUrl"] = BaseUrl + "configservice/",
            ["IsPrimaryConfigServer"] = true,
            ["MeldaRixUrl"] = MeldaRixUrl,
            ["StorageLocation"] = Path.Combine(Root, "storage"),
            ["TempData1"] = PassPhrase.ProtectBase64()
        });
        WriteSettings("configuration-service", new Dictionary<string, object>
        {
            ["ValidateApiRequests"] = true,
            ["SignedMutationReplayDirectory"] = Path.Combine(Root, "replay")
        });
        WriteSettings("network-share-connector", new Dictionary<string, object>());
        WriteSettings("sharepoint-connector", new Dictionary<string, object>());
        WriteSettings("wopi-server", new Dictionary<string, object>());

        _site = new WebApplicationFactory<MeldaRix.StorageCenter.Web.Configuration.Program>();
        _site.UseKestrel(port);
        _site.StartServer();
    }

    /// <summary>A component's settings file: the site's default section with the given values over it.</summary>
    private static void WriteSettings(string component, Dictionary<string, object> values)
    {
        var defaults = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "default.settings.json")));
        var section = (defaults[component] as JObject) ?? new JObject();
        section.Merge(JObject.FromObject(values));
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, component + ".settings.json"), new JObject { [component] = section }.ToString());
    }

    public string TempFile(string name) => Path.Combine(Root, name);

    /// <summary>
    /// Imports the module by its manifest (as README's command does) and runs one command: its output, its
    /// error records, what it wrote to the console, and the terminating error if it stopped.
    /// </summary>
    public static Run Invoke(string manifest, string command, IDictionary parameters)
    {
        var console = new StringWriter();
        TextWriter previous = Console.Out;
        Console.SetOut(console);
        using var ps = PowerShell.Create();
        var run = new Run();
        try
        {
            ps.AddCommand("Import-Module").AddParameter("Name", Path.Combine(AppContext.BaseDirectory, manifest)).AddStatement();
            ps.AddCommand(command).AddParameters(parameters);
            run.Output = ps.Invoke().Select(o => o?.ToString()).ToList();
        }
        catch (RuntimeException ex)
        {
            run.Thrown = ex;
        }
        finally
        {
            Console.SetOut(previous);
        }
        run.Errors = ps.Streams.Error.ToList();
        run.Console = console.ToString();
        return run;
    }

    public void Dispose()
    {
        _site.Dispose();
        _standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    public static int FreePort() => FreePorts.Next();
}

public sealed class Run
{
    public List<string> Output { get; set; } = [];
    public List<ErrorRecord> Errors { get; set; } = [];
    public string Console { get; set; } = string.Empty;
    public RuntimeException Thrown { get; set; }

    /// <summary>
    /// True when the command stopped where it touches the Windows registry: on this runtime
    /// Registry.LocalMachine is null, so 002's RegistryUtil fails with a NullReferenceException.
    /// </summary>
    public bool StoppedAtRegistry => StoppedIn("MeldaRix.Libraries.RegistryUtils.RegistryUtil.");

    /// <summary>True when the command stopped with a NullReferenceException thrown under the named member.</summary>
    public bool StoppedIn(string member) =>
        Chain(Thrown).Concat(Errors.SelectMany(e => Chain(e.Exception)))
            .Any(e => e is NullReferenceException && e.StackTrace.Contains(member));

    private static IEnumerable<Exception> Chain(Exception e)
    {
        for (; e != null; e = e.InnerException)
        {
            yield return e;
        }
    }
}
