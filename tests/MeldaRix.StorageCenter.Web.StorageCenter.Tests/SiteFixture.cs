/*
 * Starts the StorageCenter site through its Program, with settings files written into a temporary
 * common root. A small local config service hands out the zone secret encrypted with a pass
 * phrase, and the site's settings hold that pass phrase protected in TempData1. A startup filter
 * gives every request a loopback caller address, or a fixed remote one when the X-Test-Remote
 * header is present, so that tests can call as this machine or as another. All tests in the "site"
 * collection share one instance.
 */
using System.Net;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.StorageCenter.Common.Security;
using Newtonsoft.Json;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Tests;

/// <summary>
/// The site as its Program joins it, with settings made by hand in a temporary common folder
/// (configs/storage-center.settings.json). Requests come from 127.0.0.1 unless they carry the
/// X-Test-Remote header, which stands for another machine.
/// </summary>
public sealed class SiteFixture : IDisposable
{
    public string Root { get; } = Path.Combine(Path.GetTempPath(), "sc-site-" + Guid.NewGuid().ToString("n"));
    public string StorageLocation => Path.Combine(Root, "storage");
    /// <summary>
    /// 32 random bytes from two GUIDs, base64-encoded.
    /// </summary>
    public string ZoneSecret { get; } = Convert.ToBase64String(Guid.NewGuid().ToByteArray().Concat(Guid.NewGuid().ToByteArray()).ToArray());

    private readonly WebApplicationFactory<Program> _factory;
    private readonly WebApplication _configService;

    public SiteFixture()
    {
        CommonAppFolders.SetRoot(Root);
        // Creating Queue also creates the storage location above it.
        Directory.CreateDirectory(Path.Combine(StorageLocation, "Queue"));
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);

        // The zone secret reaches the site the way it does in production: the local config
        // service hands it out encrypted with the pass phrase, kept protected in TempData1.
        var configServiceUrl = "http://127.0.0.1:" + FreePorts.Next() + "/";
        const string passPhrase = "site-test-pass-phrase";
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), JsonConvert.SerializeObject(new Dictionary<string, object>
        {
            ["storage-center"] = new Dictionary<string, object>
            {
                ["StorageLocation"] = StorageLocation,
                ["QueueSDKRestricted"] = true,
                ["StorageCenterId"] = "sc-test",
                ["ConfigServiceUrl"] = configServiceUrl,
                ["PrimaryConfigServiceUrl"] = configServiceUrl,
                ["TempData1"] = passPhrase.ProtectBase64()
            }
        }));
        // The network-share connector's item-id key, kept protected (EncryptPath.ashx makes its ids with it).
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "network-share-connector.settings.json"), JsonConvert.SerializeObject(new Dictionary<string, object>
        {
            ["network-share-connector"] = new Dictionary<string, object> { ["TempData3"] = Guid.NewGuid().ToString("n").ProtectBase64() }
        }));

        // The site can only read this secret by decrypting it with the pass phrase it gets from
        // TempData1.
        var encryptedSecret = OnPremise.EncryptKeyAES(ZoneSecret, passPhrase);
        var configService = WebApplication.CreateBuilder();
        configService.WebHost.UseUrls(configServiceUrl);
        _configService = configService.Build();
        _configService.MapGet("/api/StorageCenterConfig", () => Results.Json(new { TempData2 = encryptedSecret }));
        _configService.StartAsync().GetAwaiter().GetResult();

        // As an IStartupFilter, CallerAddressFilter wraps the site's own pipeline, so its
        // middleware runs before any of the site's middleware.
        _factory = new WebApplicationFactory<Program>().WithWebHostBuilder(b =>
            b.ConfigureServices(s => s.AddSingleton<IStartupFilter, CallerAddressFilter>()));
    }

    public HttpClient CreateClient() => _factory.CreateClient();

    public void Dispose()
    {
        // The site is disposed before the config service it calls, and the temporary root is
        // removed last; an IOException there is ignored so that teardown still completes.
        _factory.Dispose();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        try { Directory.Delete(Root, true); } catch (IOException) { }
    }

    private sealed class CallerAddressFilter : IStartupFilter
    {
        public Action<IApplicationBuilder> Configure(Action<IApplicationBuilder> next) => app =>
        {
            app.Use((context, nextMiddleware) =>
            {
                // Test hosts give requests no real connection, so each request has its caller
                // address set here from the header.
                context.Connection.RemoteIpAddress = context.Request.Headers.ContainsKey("X-Test-Remote")
                    ? IPAddress.Parse("203.0.113.26")
                    : IPAddress.Loopback;
                context.Connection.LocalIpAddress = IPAddress.Loopback;
                return nextMiddleware(context);
            });
            // next is called only after the middleware is added, so the addresses are already set
            // when the site's own middleware reads them.
            next(app);
        };
    }
}

[CollectionDefinition("site")]
public class SiteCollection : ICollectionFixture<SiteFixture>
{
}
