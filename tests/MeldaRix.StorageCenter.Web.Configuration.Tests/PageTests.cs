/*
 * Covers the configuration site's pages: sign-in against the cloud account the fixture provides,
 * the Admin, UpdatePassphrase, Networking and Monitoring pages, and the redirects for pages behind
 * sign-in. Most tests post forms through the fixture and check both the returned HTML and the
 * storage-center settings file, so they rely on the page writing that file before it answers. The
 * Monitoring tests change files the site watches or counts and then read the page again.
 */
using System.Net;
using MeldaRix.StorageCenter.Common.Security;

namespace MeldaRix.StorageCenter.Web.Configuration.Tests;

[Collection("Site")]
public class PageTests(SiteFixture site)
{
    [Fact]
    public async Task Login_signs_in_against_the_cloud_and_refuses_a_wrong_password()
    {
        var client = site.CreateClient();

        // Both posts go through the same client: a wrong password answers 200 with the validation
        // summary on the page, while the right one redirects to /Admin.
        var wrong = await site.PostFormAsync(client, "Login", new() { ["AccountUrl"] = site.MeldaRixUrl, ["UserName"] = SiteFixture.AdminUser, ["Password"] = "wrong" });
        var right = await site.PostFormAsync(client, "Login", new() { ["AccountUrl"] = site.MeldaRixUrl, ["UserName"] = SiteFixture.AdminUser, ["Password"] = SiteFixture.AdminPassword });

        Assert.Equal(HttpStatusCode.OK, wrong.StatusCode);
        Assert.Contains("validation-summary-errors", await wrong.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, right.StatusCode);
        Assert.Equal("/Admin", right.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Admin_loads_the_zone_configuration()
    {
        var client = await site.SignedInClientAsync();

        string html = await client.GetStringAsync("Admin");

        // The page must show the zone value zone1 and the storage folder under the fixture root,
        // encoded the way the markup holds it.
        Assert.Contains("value=\"zone1\"", html);
        Assert.Contains(JsonConvertPath(Path.Combine(site.Root, "storage")), html);
    }

    [Fact]
    public async Task UpdatePassphrase_refuses_a_weak_passphrase_and_saves_the_zone_one()
    {
        var client = await site.SignedInClientAsync();

        // This zone controller is the primary, where the page hides its form; the post is still handled.
        var weak = await site.PostFormAsync(client, "UpdatePassphrase", new() { ["NewPassphrase"] = "weakpass" }, "Networking");
        var good = await site.PostFormAsync(client, "UpdatePassphrase", new() { ["NewPassphrase"] = SiteFixture.PassPhrase }, "Networking");

        Assert.Contains("at least 8 characters", await weak.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Redirect, good.StatusCode);
        var settings = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(site.SettingsFile("storage-center")));
        // The passphrase is stored under TempData1 in protected form, and UnprotectBase64 must
        // turn it back into the submitted value.
        Assert.Equal(SiteFixture.PassPhrase, ((string)settings["storage-center"]!["TempData1"]!).UnprotectBase64());
    }

    /// <summary>
    /// HTML-encodes the path, the form in which the Admin page writes it into its markup.
    /// </summary>
    private static string JsonConvertPath(string path) => System.Net.WebUtility.HtmlEncode(path);

    [Fact]
    public async Task Login_page_shows_the_fields_it_posts()
    {
        string html = await site.CreateClient().GetStringAsync("Login");

        Assert.Contains("name=\"AccountUrl\"", html);
        Assert.Contains("name=\"UserName\"", html);
        Assert.Contains("name=\"Password\"", html);
    }

    [Theory]
    [InlineData("Admin")]
    [InlineData("UpdatePassphrase")]
    public async Task Pages_behind_sign_in_send_to_login(string page)
    {
        // Without sign-in, both pages redirect to a path starting with /Login, which may carry a
        // query after it.
        var response = await site.CreateClient().GetAsync(page);

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.StartsWith("/Login", response.Headers.Location!.PathAndQuery);
    }

    [Fact]
    public async Task LogOut_returns_to_Admin()
    {
        // Even without sign-in, LogOut redirects straight to /Admin.
        var response = await site.CreateClient().GetAsync("LogOut");

        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        Assert.Equal("/Admin", response.Headers.Location!.OriginalString);
    }

    [Fact]
    public async Task Error_page_shows_the_request_id()
    {
        string html = await site.CreateClient().GetStringAsync("Error");

        Assert.Contains("Request ID", html);
    }

    [Fact]
    public async Task Monitoring_shows_the_preview_server_row_as_failed()
    {
        // Points the preview settings at a loopback port where the test starts no server, so the
        // connectivity row is expected to show as failed.
        site.WriteSettings("wopi-server", new() { ["IsPreviewEnabled"] = true, ["OfficeOnlineServerUri"] = "http://127.0.0.1:9/" });
        string html = string.Empty;
        // The settings file is read again when it changes.
        for (int i = 0; i < 50 && !html.Contains("<td>Document Preview Server Connectivity</td>"); i++)
        {
            await Task.Delay(100);
            html = await site.CreateClient().GetStringAsync("Monitoring");
        }

        Assert.Contains("<td>Document Preview Server Connectivity</td>", html);
        Assert.Contains("zoneerror", html);
        // Single quotes appear HTML-encoded as &#x27; in the chart data, and both queues are
        // expected to be empty.
        Assert.Contains("[&#x27;Copy Queue&#x27;, 0], [&#x27;Delete Queue&#x27;, 0]", html);
    }

    [Fact]
    public async Task Monitoring_counts_the_items_of_the_antivirus_queue()
    {
        var settings = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(site.SettingsFile("storage-center")));
        // The folder sits under the StorageLocation saved in the settings file, and the test
        // expects one file placed in it to count as one item of the Antivirus Scan Queue.
        string queue = Path.Combine((string)settings["storage-center"]!["StorageLocation"]!, "Queue", "914DF171-825A-4E0A-B622-384C0778386F");
        Directory.CreateDirectory(queue);
        File.WriteAllText(Path.Combine(queue, Guid.NewGuid().ToString("n")), "item");
        try
        {
            string html = await site.CreateClient().GetStringAsync("Monitoring");

            Assert.Contains("[&#x27;Antivirus Scan Queue&#x27;, 1]", html);
        }
        finally
        {
            // Removed in finally, so the extra item does not change the counts that other tests
            // sharing the site see.
            Directory.Delete(queue, true);
        }
    }

    [Fact]
    public async Task Networking_edit_then_save_writes_the_proxy_settings()
    {
        var client = await site.SignedInClientAsync();
        // The first post switches the page into edit mode, which shows a Save button.
        var edit = await site.PostFormAsync(client, "Networking", new() { ["SaveClicked"] = "true", ["ReadMode"] = "true" });
        string editHtml = await edit.Content.ReadAsStringAsync();
        Assert.Contains(">Save</button>", editHtml);

        // The form posts back the mode its hidden field holds.
        var save = await site.PostFormAsync(client, "Networking", new()
        {
            ["SaveClicked"] = "true",
            ["ReadMode"] = System.Text.RegularExpressions.Regex.Match(editHtml, "name=\"ReadMode\"[^>]*value=\"([^\"]*)\"").Groups[1].Value,
            ["NetworkConfig.IsProxyEnabled"] = "true",
            ["NetworkConfig.ProxyAddress"] = "proxy.example.test",
            ["NetworkConfig.ProxyPort"] = "3128",
            ["NetworkConfig.ProxyAuthMode"] = "0",
            ["NetworkConfig.IsProxyBypassLocalEnabled"] = "true",
            ["NetworkConfig.TrustedDiscoveryHosts"] = "oos.example.test"
        });

        // After the save, the page is back in read mode with its Edit button, and the address,
        // port and trusted host are all in the settings file.
        Assert.Contains(">Edit</button>", await save.Content.ReadAsStringAsync());
        string settings = File.ReadAllText(site.SettingsFile("storage-center"));
        Assert.Contains("proxy.example.test", settings);
        Assert.Contains("3128", settings);
        Assert.Contains("oos.example.test", settings);
    }

    [Fact]
    public async Task Networking_refuses_an_invalid_port_and_saves_nothing()
    {
        var client = await site.SignedInClientAsync();
        // Port 70000 is above the TCP limit of 65535, so the page must refuse it and leave the
        // submitted address out of the settings file.
        var save = await site.PostFormAsync(client, "Networking", new()
        {
            ["SaveClicked"] = "true",
            ["ReadMode"] = "false",
            ["NetworkConfig.IsProxyEnabled"] = "true",
            ["NetworkConfig.ProxyAddress"] = "refused.example.test",
            ["NetworkConfig.ProxyPort"] = "70000",
            ["NetworkConfig.ProxyAuthMode"] = "0"
        });

        Assert.Contains("Invalid Proxy Port", await save.Content.ReadAsStringAsync());
        Assert.DoesNotContain("refused.example.test", File.ReadAllText(site.SettingsFile("storage-center")));
    }
}
