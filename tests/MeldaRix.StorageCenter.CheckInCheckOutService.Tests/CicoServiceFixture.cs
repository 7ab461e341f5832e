using System.Collections.Concurrent;
using System.Net;
using System.Net.Http.Json;
using System.Security.Claims;
using System.Text.Encodings.Web;
using MeldaRix.Libraries.Common;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.CheckInCheckOutService;
using MeldaRix.StorageCenter.CheckInCheckOutService.Models;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;

namespace MeldaRix.StorageCenter.CheckInCheckOutService.Tests;

/// <summary>
/// The service as its Program joins it, with settings made by hand in a temporary common folder.
/// The zone secret comes the production way: the local config service (a small app here) hands it
/// out encrypted with the pass phrase kept protected in TempData1. Negotiate (Windows) sign-in is
/// replaced by a scheme that signs in the user named in the X-Test-User header; calls the service
/// makes to the network-share connector are answered 200 and recorded.
/// </summary>
public sealed class CicoServiceFixture : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "cico-" + Guid.NewGuid().ToString("n"));
    public string ZoneSecret { get; } = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
    public ConcurrentQueue<Uri> ConnectorCalls { get; } = new();

    private readonly WebApplicationFactory<Program> _factory;
    private readonly WebApplication _configService;

    public CicoServiceFixture()
    {
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);

        var configServiceUrl = "http://127.0.0.1:" + FreePorts.Next() + "/";
        const string passPhrase = "cico-test-pass-phrase";
        WriteSettings("storage-center.settings.json", "storage-center", new Dictionary<string, object>
        {
            ["StorageCenterId"] = "sc-test",
            ["ConfigServiceUrl"] = configServiceUrl,
            ["PrimaryConfigServiceUrl"] = configServiceUrl,
            ["TempData1"] = passPhrase.ProtectBase64()
        });
        // Period 0: the runner leaves the heartbeat alone; the heartbeat test runs it.
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "cico-service.settings.json"), JsonConvert.SerializeObject(new Dictionary<string, object>
        {
            ["cico-service"] = new Dictionary<string, object> { ["IsEnabled"] = true },
            ["cico-heartbeat-service-task"] = new Dictionary<string, object> { ["IsEnabled"] = true, ["Period"] = "00:00:00" }
        }));

        var encryptedSecret = OnPremise.EncryptKeyAES(ZoneSecret, passPhrase);
        var configService = WebApplication.CreateBuilder();
        configService.WebHost.UseUrls(configServiceUrl);
        configService.Logging.ClearProviders();
        _configService = configService.Build();
        _configService.MapGet("/api/StorageCenterConfig", () => Results.Json(new { TempData2 = encryptedSecret }));
        _configService.StartAsync().GetAwaiter().GetResult();

        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b => b.ConfigureTestServices(s =>
        {
            // The Negotiate scheme keeps its name; only its handler is the stand-in.
            s.PostConfigure<AuthenticationOptions>(o => o.SchemeMap[NegotiateDefaults.AuthenticationScheme].HandlerType = typeof(TestUserHandler));
            s.ConfigureHttpClientDefaults(h => h.ConfigurePrimaryHttpMessageHandler(() => new ConnectorStandIn(ConnectorCalls)));
        }));
    }

    public IServiceProvider Services => _factory.Services;

    /// <summary>
    /// Posts the payload the way the connector's CICO client does: JSON encrypted with the zone
    /// secret, sent as the Request body, by the signed-in user "DOMAIN\alice".
    /// </summary>
    public async Task<Response<T>> PostAsync<T>(string route, CicoRequestsPayload payload, string user = @"DOMAIN\alice")
    {
        using var client = _factory.CreateClient();
        var request = new Request
        {
            EncryptedData = _factory.Services.GetRequiredService<IEncryptionService>().Encrypt(SafeJsonConverter.Serialize(payload, Formatting.None), ZoneSecret),
            AuthTag = [],
            InitVector = []
        };
        using var message = new HttpRequestMessage(HttpMethod.Post, route) { Content = JsonContent.Create(request) };
        if (user != null)
        {
            message.Headers.Add("X-Test-User", user);
        }
        using var response = await client.SendAsync(message);
        if (response.StatusCode != HttpStatusCode.OK)
        {
            return new Response<T> { Success = false, ErrorMessage = ((int)response.StatusCode).ToString() };
        }
        return JsonConvert.DeserializeObject<Response<T>>(await response.Content.ReadAsStringAsync());
    }

    public string ReadConfigFile(string name) => File.ReadAllText(Path.Combine(CommonAppFolders.ConfigsFolder, name));

    private static void WriteSettings(string file, string section, Dictionary<string, object> values) =>
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, file),
            JsonConvert.SerializeObject(new Dictionary<string, object> { [section] = values }));

    public void Dispose()
    {
        _factory.Dispose();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    /// <summary>
    /// Stands in for Windows (Negotiate) sign-in: the user is the X-Test-User header.
    /// </summary>
    private sealed class TestUserHandler(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var user = Request.Headers["X-Test-User"].ToString();
            if (string.IsNullOrEmpty(user))
            {
                return Task.FromResult(AuthenticateResult.NoResult());
            }
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, user)], Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }
    }

    /// <summary>
    /// Stands in for the network-share connector's CICO admin routes: every call is recorded and answered 200.
    /// </summary>
    private sealed class ConnectorStandIn(ConcurrentQueue<Uri> calls) : HttpMessageHandler
    {
        protected override Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            calls.Enqueue(request.RequestUri);
            return Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK));
        }
    }
}

[CollectionDefinition("cico")]
public class CicoCollection : ICollectionFixture<CicoServiceFixture>
{
}
