/*
 * Tests the Admin page's form posts through a signed-in client from the shared "Site" fixture. One
 * test reads the ICAP test buttons' results straight from the page's reply. The others post the
 * SubmitEdit form that EditForm builds, then check the settings files, folders, scan-task sections
 * or error text that the site produces. StartIcap and StopIcap bracket the one test that needs a
 * real c-icap: StartIcap picks a free port and runs the script on it, and StopIcap ends that
 * process through its pid file.
 */
using System.Diagnostics;
using System.Net;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Web.Configuration.Tests;

/// <summary>
/// The Admin page's posts. The ICAP test buttons reach a c-icap started for these tests
/// (tests/icap/start-icap.sh).
/// </summary>
[Collection("Site")]
public class AdminTests(SiteFixture site)
{
    [Fact]
    public async Task Test_buttons_check_the_ICAP_urls_against_the_server()
    {
        var client = await site.SignedInClientAsync();
        // The DLP URL points at this server, while the antivirus URL points at a free port where
        // nothing listens, so the reply should carry one success line and one "Unable to reach"
        // line.
        int icapPort = StartIcap();

        // State "Update" asks for the test results on the returned page, so the reply body is read
        // directly instead of following a redirect.
        var response = await site.PostFormAsync(client, "Admin", new()
        {
            ["ViewModel.State"] = "Update",
            ["ViewModel.StorageCenterType"] = "Primary",
            ["ViewModel.Config.CanStoreItemsInMeldaRix"] = "true",
            ["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService.IsEnabled"] = "true",
            ["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService.URL"] = $"icap://127.0.0.1:{icapPort}/srv_cfg_filter",
            ["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService.DoRequest"] = "true",
            ["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService.IsEnabled"] = "true",
            ["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService.URL"] = $"icap://127.0.0.1:{FreePort()}/avscan",
            ["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService.DoRequest"] = "true"
        });

        // Stopped before the asserts, so a failed assertion does not leave the c-icap process
        // running.
        StopIcap(icapPort);
        string html = await response.Content.ReadAsStringAsync();
        Assert.Contains("Valid. ICAP Version", html);
        Assert.Contains("Unable to reach ICAP Server.", html);
    }

    [Fact]
    public async Task Edit_saves_the_zone_configuration_to_the_settings_files()
    {
        var client = await site.SignedInClientAsync();
        // Beside the program's folder, which is protected: the location itself is tested and gets the zone's folders.
        string location = Path.Combine(Path.GetDirectoryName(AppContext.BaseDirectory.TrimEnd('/'))!, "storage-edited");
        Directory.CreateDirectory(location);

        var response = await site.PostFormAsync(client, "Admin", EditForm(location, connectors: false));
        // The fixture's client does not follow redirects, so the page is fetched again to read the
        // success message shown after the save.
        string admin = await client.GetStringAsync("Admin");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Contains("StorageZone has been configured successfully!", admin);
        // The saved location ends with a '/' appended to the folder that was posted.
        Assert.Contains("\"StorageLocation\": \"" + location + "/\"", File.ReadAllText(site.SettingsFile("storage-center")));
        Assert.True(Directory.Exists(Path.Combine(location, "Queue")));
        // The StorageCenter site's health report (healthstats.ashx) reads the saved thresholds; a null one fails it.
        Assert.NotNull((string?)JObject.Parse(File.ReadAllText(site.SettingsFile("storage-center")))["storage-center"]!["HealthCheck"]!["HeartbeatSpace"]);
    }

    [Fact]
    public async Task Antivirus_and_DLP_switched_on_get_scan_task_settings_the_workers_can_run()
    {
        var client = await site.SignedInClientAsync();
        // Only the settings files are read afterwards, so no ICAP server is started for the ports
        // set below.
        var form = EditForm(Path.Combine(site.Root, "storage"), connectors: false);
        form["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService.IsEnabled"] = "true";
        form["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.AntivirusService.URL"] = "icap://127.0.0.1:1344/avscan";
        form["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService.IsEnabled"] = "true";
        form["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.DLPService.URL"] = "icap://127.0.0.1:1345/dlp";

        var response = await site.PostFormAsync(client, "Admin", form);

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        // Each pair names a component's settings file and the scan-task section expected inside
        // it.
        foreach (var (component, section) in new[] { ("antivirus-service", "antivirus-file-scan-task"), ("dlp-service", "dlp-file-scan-task") })
        {
            var task = JObject.Parse(File.ReadAllText(site.SettingsFile(component)))[section]!;
            Assert.True((bool)task["IsEnabled"]!);
            // Period must parse as a TimeSpan and be non-zero, and the thread count must be
            // positive, or the worker would have nothing to run.
            Assert.NotEqual(TimeSpan.Zero, TimeSpan.Parse((string)task["Period"]!));
            Assert.True((int)task["QueueSettings"]!["MaxQueueProcessingThreads"]! > 0);
        }
    }

    [Fact]
    public async Task Connectors_need_the_web_server_authentication_components()
    {
        var client = await site.SignedInClientAsync();

        var response = await site.PostFormAsync(client, "Admin", EditForm(Path.Combine(site.Root, "storage"), connectors: true));

        // OK instead of Redirect means the form came back with the error and nothing was saved.
        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("requires Windows Authentication or Basic Authentication", await response.Content.ReadAsStringAsync());
    }

    /// <summary>
    /// A primary zone controller edit that uses the site's own BaseUrl as its controller;
    /// connectors sets IsCIFSConnectorEnabled to "True" or "False".
    /// </summary>
    private Dictionary<string, string> EditForm(string location, bool connectors) => new()
    {
        ["ViewModel.State"] = "SubmitEdit",
        ["ViewModel.StorageCenterType"] = "Primary",
        ["ViewModel.Config.StorageCenterID"] = "sc1",
        ["ViewModel.Config.CanStoreItemsInMeldaRix"] = "true",
        ["ViewModel.Config.CanUseStorageZoneConnector"] = "true",
        ["ViewModel.Config.ZoneConfig.ZoneID"] = SiteFixture.ZoneId,
        ["ViewModel.Config.ZoneConfig.ZoneName"] = SiteFixture.ZoneId,
        ["ViewModel.Config.ZoneConfig.HostName"] = "zc1",
        ["ViewModel.Config.ZoneConfig.PrimaryZoneController"] = site.BaseUrl,
        ["ViewModel.Config.ZoneConfig.ExternalAddress"] = "https://zc1.zone.test",
        ["ViewModel.Config.ZoneConfig.EnableStorageZonesForMeldaRixData"] = "true",
        ["ViewModel.Config.ZoneConfig.SelectedStorageProviderType"] = "LocalStorage",
        ["ViewModel.Config.ZoneConfig.StorageRepositoryConfig.Location"] = location,
        ["ViewModel.Config.ZoneConfig.IsCIFSConnectorEnabled"] = connectors.ToString(),
        ["ViewModel.Config.ZoneConfig.AllowedPaths"] = "*"
    };

    private static int FreePort() => FreePorts.Next();

    private static int StartIcap()
    {
        int port = FreePort();
        string dir = AppContext.BaseDirectory;
        // Walks up one parent folder at a time from the test binaries until the repository's
        // tests/icap script is found.
        while (!File.Exists(Path.Combine(dir, "tests", "icap", "start-icap.sh")))
        {
            dir = Path.GetDirectoryName(dir.TrimEnd('/'))!;
        }
        // Runs the script with the port as its argument; a non-zero exit code fails the test
        // before any post is made.
        using var script = Process.Start(new ProcessStartInfo("bash", [Path.Combine(dir, "tests", "icap", "start-icap.sh"), port.ToString()]))!;
        script.WaitForExit();
        Assert.Equal(0, script.ExitCode);
        return port;
    }

    private static void StopIcap(int port)
    {
        string pidFile = $"/tmp/c-icap-{port}/c-icap.pid";
        // Nothing is killed when the pid file is missing or does not hold a number.
        if (File.Exists(pidFile) && int.TryParse(File.ReadAllText(pidFile).Trim(), out int pid))
        {
            Process.Start("kill", pid.ToString())!.WaitForExit();
        }
    }
}
