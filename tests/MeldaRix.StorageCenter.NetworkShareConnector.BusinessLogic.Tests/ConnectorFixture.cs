using System.Net;
using System.Security.Claims;
using System.Text.Encodings.Web;
using MeldaRix.Libraries.Security.Cryptography;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Common.Security;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Extensions;
using MeldaRix.StorageCenter.Connector.Web.Shared;
using MeldaRix.StorageCenter.Web.Shared.Authentication;
using MeldaRix.StorageCenter.Web.Shared.Extensions;
using Microsoft.AspNetCore.Authentication;
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Hosting.Server;
using Microsoft.AspNetCore.Hosting.Server.Features;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.AspNetCore.TestHost;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Newtonsoft.Json;
using CicoProgram = MeldaRix.StorageCenter.CheckInCheckOutService.Program;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Tests;

/// <summary>
/// The connector's business services joined as the site joins them (AddCifsConnectorBusinessLogic plus the auth and
/// encryption services the site adds), with settings made by hand in a temporary common folder: the item-id key in
/// network-share-connector's TempData3, allow and deny lists, and the zone secret handed out by a small local config
/// service. The check-in/check-out service (038) runs on a loopback port; its Windows sign-in is replaced by a scheme
/// that signs every caller in as DOMAIN\alice.
/// </summary>
public sealed class ConnectorFixture : IDisposable
{
    public const string AllowedShare = @"\\fileserver\share";
    public const string DeniedFolder = @"\\fileserver\share\private";

    public string Root { get; } = Path.Combine(Path.GetTempPath(), "cifs-" + Guid.NewGuid().ToString("n"));
    public string ItemIdKey { get; }
    public IServiceProvider Services => _connector.Services;

    private readonly WebApplication _configService;
    private readonly WebApplicationFactory<CicoProgram> _cicoService;
    private readonly WebApplication _connector;

    public ConnectorFixture()
    {
        CommonAppFolders.SetRoot(Root);
        // Upload records go to the system temp folder; here, one that goes away with the fixture.
        Environment.SetEnvironmentVariable("TMPDIR", Directory.CreateDirectory(Path.Combine(Root, "temp")).FullName);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        // Made the way the config service makes the connector's key (after SetRoot: OnPremise reads settings).
        ItemIdKey = OnPremise.CreateEncryptionKey();
        var configServiceUrl = $"http://127.0.0.1:{FreePort()}/";
        const string passPhrase = "cifs-test-pass-phrase";
        WriteSettings("storage-center", new Dictionary<string, object>
        {
            ["storage-center"] = new Dictionary<string, object>
            {
                ["StorageCenterId"] = "sc-test",
                ["ConfigServiceUrl"] = configServiceUrl,
                ["PrimaryConfigServiceUrl"] = configServiceUrl,
                ["TempData1"] = passPhrase.ProtectBase64()
            }
        });
        WriteSettings("network-share-connector", new Dictionary<string, object>
        {
            ["network-share-connector"] = new Dictionary<string, object>
            {
                ["TempData3"] = ItemIdKey.ProtectBase64(),
                ["WhiteList"] = AllowedShare,
                ["BlackList"] = DeniedFolder
            }
        });
        // Period 0: the service's heartbeat task stays idle.
        WriteSettings("cico-service", new Dictionary<string, object>
        {
            ["cico-service"] = new Dictionary<string, object> { ["IsEnabled"] = true },
            ["cico-heartbeat-service-task"] = new Dictionary<string, object> { ["IsEnabled"] = true, ["Period"] = "00:00:00" }
        });

        var zoneSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());
        var encryptedSecret = OnPremise.EncryptKeyAES(zoneSecret, passPhrase);
        var configService = WebApplication.CreateBuilder();
        configService.WebHost.UseUrls(configServiceUrl);
        configService.Logging.ClearProviders();
        _configService = configService.Build();
        _configService.MapGet("/api/StorageCenterConfig", () => Results.Json(new { TempData2 = encryptedSecret }));
        _configService.StartAsync().GetAwaiter().GetResult();

        _cicoService = new WebApplicationFactory<CicoProgram>().WithWebHostBuilder(b => b.ConfigureTestServices(s =>
            s.PostConfigure<AuthenticationOptions>(o => o.SchemeMap[NegotiateDefaults.AuthenticationScheme].HandlerType = typeof(SignedInUser))));
        _cicoService.UseKestrel();
        _cicoService.StartServer();
        var cicoAddress = _cicoService.Services.GetRequiredService<IServer>().Features.Get<IServerAddressesFeature>()!.Addresses.First();

        var connector = WebApplication.CreateBuilder();
        connector.Logging.ClearProviders();
        connector.ConfigureForProductComponent(Product.V6.NetworkShareConnector);
        connector.AddConfigurationForProductComponent(Product.V6.StorageCenter);
        connector.AddConfigurationForProductComponent(Product.V6.CicoService);
        connector.Services.AddHttpContextAccessor();
        connector.Services.AddSingleton<IAuthService, AuthService>();
        connector.Services.AddSingleton<IEncryptionService, EncryptionService>();
        connector.Services.AddCifsConnectorBusinessLogic();
        _connector = connector.Build();
        // The service under test set the static configuration to its own while starting; the connector's comes last,
        // as in the site.
        V6Config.SetServiceProvider(_connector.Services);
        _connector.Services.SetStorageCenterContextAccessor();

        // Where the service's heartbeat would record its address.
        _connector.Services.GetRequiredService<IWritableOptions<CicoServiceState>>()
            .TryUpdate(x => x.SetEndpoint(new Uri(cicoAddress)));
    }

    /// <summary>
    /// An item id as the connector makes them: a share path (for files followed by '?' and the write time) encrypted
    /// with the connector's key and encoded for URLs.
    /// </summary>
    public string IdOf(string value, string key = null) =>
        ConnectorUtils.EncodeId(EncryptionService.Instance.EncryptToBase64(value, key ?? ItemIdKey));

    /// <summary>
    /// Makes the current request the one given, as the site's pipeline would for a call to it.
    /// </summary>
    public void Request(string url)
    {
        var uri = new Uri(url);
        var context = new DefaultHttpContext();
        context.Request.Scheme = uri.Scheme;
        context.Request.Host = new HostString(uri.Authority);
        context.Request.PathBase = "/cifs";
        context.Request.Path = uri.AbsolutePath.Substring("/cifs".Length);
        _connector.Services.GetRequiredService<IHttpContextAccessor>().HttpContext = context;
    }

    public void Dispose()
    {
        _connector.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _cicoService.Dispose();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private static int FreePort() => FreePorts.Next();

    private static void WriteSettings(string component, Dictionary<string, object> sections) =>
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, component + ".settings.json"), JsonConvert.SerializeObject(sections));

    /// <summary>
    /// Stands in for Windows (Negotiate) sign-in on the check-in/check-out service.
    /// </summary>
    private sealed class SignedInUser(IOptionsMonitor<AuthenticationSchemeOptions> options, ILoggerFactory logger, UrlEncoder encoder)
        : AuthenticationHandler<AuthenticationSchemeOptions>(options, logger, encoder)
    {
        protected override Task<AuthenticateResult> HandleAuthenticateAsync()
        {
            var identity = new ClaimsIdentity([new Claim(ClaimTypes.Name, @"DOMAIN\alice")], Scheme.Name);
            return Task.FromResult(AuthenticateResult.Success(new AuthenticationTicket(new ClaimsPrincipal(identity), Scheme.Name)));
        }
    }
}

[CollectionDefinition("connector")]
public class ConnectorCollection : ICollectionFixture<ConnectorFixture>
{
}
