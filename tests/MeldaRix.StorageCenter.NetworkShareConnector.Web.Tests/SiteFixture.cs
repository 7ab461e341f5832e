using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Web;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.NetworkShareConnector.Controllers;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Newtonsoft.Json;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Web.Tests;

/// <summary>
/// The connector site as its Program joins it, with settings made by hand in a temporary common
/// folder: the item-id key protected in TempData3, and the zone secret handed out by a small local
/// config service, encrypted with the pass phrase kept protected in TempData1. The check-in/check-out
/// service the site calls is answered by a stand-in that decrypts each payload with the zone secret
/// and records it. No Windows sign-in exists here, so no request carries a Windows identity.
/// </summary>
public sealed class SiteFixture : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "cifs-" + Guid.NewGuid().ToString("n"));
    public string ZoneSecret { get; } = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
    public ConcurrentQueue<(string Host, string Path, CicoRequestsPayload Payload)> CicoCalls { get; } = new();

    private readonly WebApplicationFactory<HomeController> _factory;
    private readonly WebApplication _configService;

    public SiteFixture()
    {
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);

        var configServiceUrl = "http://127.0.0.1:" + FreePorts.Next() + "/";
        const string passPhrase = "cifs-test-pass-phrase";
        WriteSettings("storage-center.settings.json", "storage-center", new Dictionary<string, object>
        {
            ["StorageCenterId"] = "sc-test",
            ["ConfigServiceUrl"] = configServiceUrl,
            ["PrimaryConfigServiceUrl"] = configServiceUrl,
            ["TempData1"] = passPhrase.ProtectBase64()
        });
        WriteSettings("network-share-connector.settings.json", "network-share-connector", new Dictionary<string, object>
        {
            ["IsEnabled"] = true, ["IsReadEnabled"] = true, ["IsWriteEnable"] = true, ["WhiteList"] = "*",
            // The item-id key, kept protected the way the configuration service writes it.
            ["TempData3"] = Guid.NewGuid().ToString("n").ProtectBase64()
        });
        WriteSettings("cico-service.settings.json", "cico-service", new Dictionary<string, object> { ["IsEnabled"] = true });
        // Written by the check-in/check-out service's heartbeat in a live run.
        WriteSettings("cico-service.state.json", "state.cico-service", new Dictionary<string, object> { ["Endpoint"] = "http://cico.test/" });

        var encryptedSecret = OnPremise.EncryptKeyAES(ZoneSecret, passPhrase);
        var configService = WebApplication.CreateBuilder();
        configService.WebHost.UseUrls(configServiceUrl);
        configService.Logging.ClearProviders();
        _configService = configService.Build();
        _configService.MapGet("/api/StorageCenterConfig", () => Results.Json(new { TempData2 = encryptedSecret }));
        _configService.StartAsync().GetAwaiter().GetResult();

        // Production, as the site runs: Development would validate scopes, which 024's singletons
        // taking its scoped serializer do not pass.
        _factory = new WebApplicationFactory<HomeController>().WithWebHostBuilder(b => b.UseEnvironment("Production").ConfigureTestServices(s =>
            s.AddHttpClient("CicoHttpClient").ConfigurePrimaryHttpMessageHandler(() => new CicoStandIn(this))));
    }

    public HttpClient CreateClient() => _factory.CreateClient(new WebApplicationFactoryClientOptions { AllowAutoRedirect = false });

    /// <summary>
    /// A link signed the way the platform signs the site's admin routes: a UTC timestamp, then "h",
    /// the zone-secret HMAC of the URL before "&amp;h=".
    /// </summary>
    public string Signed(string route, DateTime? time = null, string secret = null)
    {
        var url = "http://localhost" + route + (route.Contains('?') ? "&" : "?") + "timestamp=" + (time ?? DateTime.UtcNow).Ticks;
        return url + "&h=" + HttpUtility.UrlEncode(OnPremise.Sign(new Uri(url), secret ?? ZoneSecret));
    }

    public void WriteSettings(string file, string section, Dictionary<string, object> values) =>
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, file),
            JsonConvert.SerializeObject(new Dictionary<string, object> { [section] = values }));

    public void Dispose()
    {
        _factory.Dispose();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Stands in for the check-in/check-out service's /cico routes: each payload is decrypted with the
    /// zone secret and recorded; checked-out files are listed for any folder but "...\empty".
    /// </summary>
    private sealed class CicoStandIn(SiteFixture fixture) : HttpMessageHandler
    {
        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            var body = await request.Content!.ReadFromJsonAsync<Request>(cancellationToken);
            var payload = JsonConvert.DeserializeObject<CicoRequestsPayload>(EncryptionService.Instance.Decrypt(body!.EncryptedData, fixture.ZoneSecret))!;
            fixture.CicoCalls.Enqueue((request.RequestUri!.Host, request.RequestUri.AbsolutePath, payload));
            object response = request.RequestUri.AbsolutePath switch
            {
                "/cico/GetCheckedOutFiles" => new Response<Dictionary<string, LockedFileInfo>>
                {
                    Success = true,
                    Data = payload.ParentPath!.EndsWith("empty") ? new() : new()
                    {
                        [payload.ParentPath + @"\a.docx"] = new LockedFileInfo { FilePath = payload.ParentPath + @"\a.docx", UserName = @"DOMAIN\alice", UserId = "u1", LockedTime = DateTime.UtcNow }
                    }
                },
                _ => new Response<bool> { Success = true, Data = true }
            };
            return new HttpResponseMessage(HttpStatusCode.OK) { Content = JsonContent.Create(response) };
        }
    }
}

[CollectionDefinition("cifs-site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}
