using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using MeldaRix.Libraries.ConfigService;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Mvc.Testing;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Web.Configuration.Tests;

[CollectionDefinition("Site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}

/// <summary>
/// The configuration site as its Program joins it, listening on a free loopback port (its Admin page
/// reads the zone configuration back through its own API), with settings written by hand into a
/// temporary common folder: a configured primary zone controller of zone "zone1" whose passphrase is
/// PassPhrase.
/// </summary>
public sealed class SiteFixture : IDisposable
{
    public const string PassPhrase = "Site-Test-1!";
    public const string ZoneId = "zone1";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "cfg-site-" + Guid.NewGuid().ToString("n"));
    public string ConfigsFolder => CommonAppFolders.ConfigsFolder;
    public string BaseUrl { get; }

    public const string AdminUser = "admin@zone.test";
    public const string AdminPassword = "Admin-Pass-1!";

    /// <summary>The cloud-API stand-in the zone's MeldaRix URL points at.</summary>
    public string MeldaRixUrl { get; }

    private readonly WebApplicationFactory<Program> _factory;
    private readonly WebApplication _standIn;

    public SiteFixture()
    {
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        Directory.CreateDirectory(Path.Combine(Root, "storage"));
        Directory.CreateDirectory(Path.Combine(Root, "replay"));

        MeldaRixUrl = "http://127.0.0.1:" + FreePort() + "/";
        _standIn = CloudApiStandIn.StandInApp.Build(["--urls", MeldaRixUrl, "--StandIn:ZoneId", ZoneId, "--StandIn:AdminUser", AdminUser, "--StandIn:AdminPassword", AdminPassword]);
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
            // No queue service: zone saves reach none of this machine's.
            ["QueueServiceUrl"] = "http://127.0.0.1:" + FreePort() + "/rest/queue.aspx",
            ["StorageLocation"] = Path.Combine(Root, "storage"),
            ["TempData1"] = PassPhrase.ProtectBase64()
        });
        WriteSettings("configuration-service", new Dictionary<string, object>
        {
            ["ValidateApiRequests"] = true,
            ["EnableSignedMutations"] = true,
            ["SignedMutationReplayDirectory"] = Path.Combine(Root, "replay"),
            ["MaxQueueDisplaySize"] = 10
        });
        WriteSettings("network-share-connector", new Dictionary<string, object>());
        WriteSettings("sharepoint-connector", new Dictionary<string, object>());
        WriteSettings("wopi-server", new Dictionary<string, object>());

        _factory = new WebApplicationFactory<Program>();
        _factory.UseKestrel(port);
        _factory.StartServer();
    }

    public string SettingsFile(string component) => Path.Combine(ConfigsFolder, component + ".settings.json");

    /// <summary>
    /// Writes a component's settings file as an installed zone controller holds it: the section of
    /// the site's default.settings.json (the writable options check the file on its own when they
    /// save) with the given values over it.
    /// </summary>
    public void WriteSettings(string component, Dictionary<string, object> values)
    {
        var defaults = JObject.Parse(File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "default.settings.json")));
        var section = (defaults[component] as JObject) ?? new JObject();
        section.Merge(JObject.FromObject(values));
        File.WriteAllText(SettingsFile(component), new JObject { [component] = section }.ToString());
    }

    /// <summary>A client that keeps cookies and does not follow redirects.</summary>
    public HttpClient CreateClient() => new(new HttpClientHandler { AllowAutoRedirect = false, CookieContainer = new CookieContainer() }) { BaseAddress = new Uri(BaseUrl) };

    /// <summary>The API URL signed the legacy way: "?&amp;h=" and the hash of the URL with the passphrase.</summary>
    public string HashedUrl(string path, string passPhrase = PassPhrase)
    {
        string url = BaseUrl + path;
        return url + "?&h=" + new ConfigServiceUrlSignerUsingHashedPassPhrase().GetHash(url, passPhrase);
    }

    /// <summary>A request carrying the X-Szc-Timestamp/Nonce/Signature headers over method, path and body.</summary>
    public HttpRequestMessage SignedRequest(HttpMethod method, string path, string body, string passPhrase = PassPhrase, string nonce = null)
    {
        byte[] bytes = Encoding.UTF8.GetBytes(body ?? string.Empty);
        long now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        nonce ??= ConfigServiceRequestSignature.NewNonce();
        var request = new HttpRequestMessage(method, BaseUrl + path);
        if (body != null)
        {
            request.Content = new StringContent(body, Encoding.UTF8, "application/json");
        }
        request.Headers.Add("X-Szc-Timestamp", now.ToString());
        request.Headers.Add("X-Szc-Nonce", nonce);
        request.Headers.Add("X-Szc-Signature", ConfigServiceRequestSignature.SignHashForZone(method.Method, "/" + path, SHA256.HashData(bytes), now, nonce, passPhrase, ZoneId));
        return request;
    }

    /// <summary>Posts a page form with the antiforgery token of its GET (or of another page's GET).</summary>
    public async Task<HttpResponseMessage> PostFormAsync(HttpClient client, string page, Dictionary<string, string> fields, string tokenPage = null)
    {
        string html = await client.GetStringAsync(tokenPage ?? page);
        fields["__RequestVerificationToken"] = Regex.Match(html, "name=\"__RequestVerificationToken\" type=\"hidden\" value=\"([^\"]+)\"").Groups[1].Value;
        return await client.PostAsync(page, new FormUrlEncodedContent(fields));
    }

    /// <summary>A client signed in through the Login page.</summary>
    public async Task<HttpClient> SignedInClientAsync()
    {
        var client = CreateClient();
        var response = await PostFormAsync(client, "Login", new() { ["AccountUrl"] = MeldaRixUrl, ["UserName"] = AdminUser, ["Password"] = AdminPassword });
        Assert.Equal(HttpStatusCode.Redirect, response.StatusCode);
        return client;
    }

    public void Dispose()
    {
        _factory.Dispose();
        _standIn.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private static int FreePort() => FreePorts.Next();
}
