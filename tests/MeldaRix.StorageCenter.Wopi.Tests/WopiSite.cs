using System.Net;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using CloudApiStandIn;
using MeldaRix.Libraries.StorageCenter;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Security;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http;
using Microsoft.AspNetCore.Mvc.Testing;
using Microsoft.Extensions.DependencyInjection;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Wopi.Tests;

/// <summary>
/// The WOPI site started through its own Program, with its settings in a temporary configs folder,
/// the lock store in a temporary folder, and Office Online's discovery stand-in (the shipped
/// 013_MeldaRixStorageCenterWopi/standin/hosting/discovery) served on 127.0.0.1. The cloud API is the stand-in (in-process), reached as
/// https://acme.meldarix.test/ through the proxy that the storage center's settings name (as 016's
/// tests do, with the policy's https-only control-plane rule left in force); the zone secret comes from a plain config-service stand-in. Tokens are made
/// with the code's own generator and the zone secret; requests are signed with the discovery
/// stand-in's proof key (standin/proof-key.pem), as Office Online signs them.
/// </summary>
public sealed class WopiSite : IDisposable
{
    public const string MeldaRixUrl = "https://acme.meldarix.test/";
    public const string ZoneId = "zowopi";
    private const string PassPhrase = "wopi-test-pass-phrase";
    public static readonly string ZoneSecret = Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));

    private readonly string _root = Path.Combine(Path.GetTempPath(), "wopi-tests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _discovery = new();
    private readonly RSA _proofKey = RSA.Create();
    private readonly WebApplicationFactory<Program> _factory;
    private readonly WebApplication _cloud;
    private readonly WebApplication _configService;
    private readonly ProxyFront _front;
    private readonly string _cloudCertificateHash;

    public HttpClient Client { get; }

    /// <summary>The cloud-API stand-in's in-memory state.</summary>
    public Store Cloud { get; }

    public string StorageLocation => _root;

    public WopiSite()
    {
        int port = FreePort();
        Directory.CreateDirectory(Path.Combine(_root, "configs"));
        CommonAppFolders.SetRoot(_root);
        File.WriteAllText(Path.Combine(_root, "configs", "wopi-server.settings.json"),
            $"{{ \"wopi-server\": {{ \"OfficeOnlineServerUri\": \"http://127.0.0.1:{port}/\" }} }}");
        int cloudPort = FreePort();
        // The stand-in serves HTTPS itself, with a throw-away certificate (the only one trusted for the cloud's name),
        // so the links it builds from its requests are https://acme.meldarix.test/... as the cloud's are.
        using (var key = RSA.Create(2048))
        {
            var request = new CertificateRequest("CN=acme.meldarix.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
            File.WriteAllBytes(Path.Combine(_root, "cloud.pfx"), certificate.Export(X509ContentType.Pfx, PassPhrase));
            _cloudCertificateHash = certificate.GetCertHashString();
        }
        _cloud = StandInApp.Build(new[] { "--urls", $"https://127.0.0.1:{cloudPort}", $"--Kestrel:Certificates:Default:Path={Path.Combine(_root, "cloud.pfx")}",
            $"--Kestrel:Certificates:Default:Password={PassPhrase}", $"--StandIn:ZoneId={ZoneId}", $"--StandIn:ZoneSecret={ZoneSecret}" });
        _cloud.StartAsync().GetAwaiter().GetResult();
        Cloud = _cloud.Services.GetRequiredService<Store>();
        // The zone's WOPI server as the configuration service posts it to the cloud (zone metadata Wopi-Url).
        Cloud.Zones[ZoneId].Metadata["Wopi-Url"] = WopiEndpoint;
        _front = new ProxyFront(cloudPort);
        ServicePointManager.ServerCertificateValidationCallback = (_, certificate, _, _) =>
            certificate != null && certificate.GetCertHashString() == _cloudCertificateHash;

        string configServiceUrl = $"http://127.0.0.1:{FreePort()}/";
        var configService = WebApplication.CreateBuilder();
        configService.WebHost.UseUrls(configServiceUrl);
        _configService = configService.Build();
        string encryptedSecret = OnPremise.EncryptKeyAES(ZoneSecret, PassPhrase);
        _configService.MapGet("/api/StorageCenterConfig", () => Results.Json(new { TempData2 = encryptedSecret }));
        _configService.StartAsync().GetAwaiter().GetResult();

        // The proxy carries the cloud's name to the stand-in; local addresses (discovery, config service, heartbeat) bypass it.
        File.WriteAllText(Path.Combine(_root, "configs", "storage-center.settings.json"), new JObject
        {
            ["storage-center"] = new JObject
            {
                ["StorageLocation"] = _root,
                ["StorageCenterId"] = "sc-wopi",
                ["TrustedTLDs"] = "meldarix.test",
                ["ConfigServiceUrl"] = configServiceUrl,
                ["PrimaryConfigServiceUrl"] = configServiceUrl,
                ["TempData1"] = PassPhrase.ProtectBase64(),
                ["Proxy"] = new JObject { ["IsEnabled"] = true, ["Address"] = "127.0.0.1", ["Port"] = _front.Port, ["BypassOnLocal"] = true }
            }
        }.ToString());

        string standIn = AppContext.BaseDirectory;
        while (!File.Exists(Path.Combine(standIn, "Backend.sln")))
        {
            standIn = Path.GetDirectoryName(standIn);
        }
        standIn = Path.Combine(standIn, "013_MeldaRixStorageCenterWopi", "standin");
        _proofKey.ImportFromPem(File.ReadAllText(Path.Combine(standIn, "proof-key.pem")));
        byte[] discoveryXml = File.ReadAllBytes(Path.Combine(standIn, "hosting", "discovery"));
        _discovery.Prefixes.Add($"http://127.0.0.1:{port}/");
        _discovery.Start();
        _ = Task.Run(async () =>
        {
            while (_discovery.IsListening)
            {
                var ctx = await _discovery.GetContextAsync();
                ctx.Response.ContentType = "text/xml";
                await ctx.Response.OutputStream.WriteAsync(discoveryXml);
                ctx.Response.Close();
            }
        });

        // Served by Kestrel on port 80: the heartbeat calls the site at its fixed http://localhost/WopiServer address.
        _factory = new WebApplicationFactory<Program>();
        _factory.UseKestrel(80);
        _factory.StartServer();
        Client = _factory.CreateClient();
    }

    /// <summary>The WOPI endpoint the cloud gives the items of this storage center's zone.</summary>
    public const string WopiEndpoint = "https://wopi.meldarix.test/WopiServer";

    /// <summary>Puts a file into the cloud stand-in, as a user's upload leaves it.</summary>
    public string SeedFile(string name, byte[] content, string parentId = Store.RootId) =>
        Seed(new MeldaRix.Api.Models.File { Id = Store.NewId("fi"), Name = name, FileName = name, FileSizeBytes = content.Length, CreationDate = DateTime.UtcNow }, parentId, content);

    /// <summary>Puts a folder into the cloud stand-in.</summary>
    public string SeedFolder(string name, string parentId = Store.RootId) =>
        Seed(new MeldaRix.Api.Models.Folder { Id = Store.NewId("fo"), Name = name, FileName = name, CreationDate = DateTime.UtcNow }, parentId, null);

    private string Seed(MeldaRix.Api.Models.Item item, string parentId, byte[] content)
    {
        item.StreamID = item.Id;
        Cloud.Items[item.Id] = new StoredItem { Item = item, ParentId = parentId, OwnerId = "u1", Content = content };
        return item.Id;
    }

    /// <summary>A zone-signed request to the cloud stand-in (zoneid, zuid, h), sent as the site sends it: through the proxy.</summary>
    public async Task<JToken> CloudRequest(string pathAndQuery, HttpContent content, params (string Name, string Value)[] headers)
    {
        pathAndQuery += (pathAndQuery.Contains('?') ? "&" : "?") + $"zoneid={ZoneId}&zuid=u1";
        var request = new HttpRequestMessage(HttpMethod.Post, MeldaRixUrl.TrimEnd('/') + pathAndQuery + "&h=" + Uri.EscapeDataString(ZoneSignature.Sign(ZoneSecret, pathAndQuery))) { Content = content };
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }
        using var client = new HttpClient(new HttpClientHandler
        {
            Proxy = new WebProxy("127.0.0.1", _front.Port),
            ServerCertificateCustomValidationCallback = (_, certificate, _, _) => certificate?.GetCertHashString() == _cloudCertificateHash
        });
        var response = await client.SendAsync(request);
        return JToken.Parse(await response.Content.ReadAsStringAsync());
    }

    /// <summary>The access token the cloud's WOPI bootstrapper hands out for the item.</summary>
    public async Task<string> TokenFromCloud(string itemId) =>
        (string)(await CloudRequest("/sf/v3/WopiEcosystem/wopibootstrapper", new ByteArrayContent([]), ("X-WOPI-EcosystemOperation", "GET_NEW_ACCESS_TOKEN"), ("X-WOPI-WopiSrc", itemId)))
            ["BootStrapAccessTokenInfo"]["AccessTokenInfo"]["AccessToken"];

    /// <summary>Uploads a file into a cloud folder as a user's upload does; gives the new item (Id, StreamID).</summary>
    public async Task<JToken> UploadFile(string name, byte[] content, string parentId)
    {
        var spec = await CloudRequest($"/sf/v3/Items({parentId})/Upload", new StringContent(new JObject { ["FileName"] = name }.ToString()));
        return (await CloudRequest(new Uri((string)spec["ChunkUri"]).PathAndQuery, new ByteArrayContent(content)))[0];
    }

    /// <summary>A full access token for the given session info, made by the WOPI code's generator.</summary>
    public static string Token(object info) => new AccessTokenGeneratorFactory(new Config { BotZoneSecret = ZoneSecret }).Create().GenerateFullToken(info);

    /// <summary>The token goes into the query as issued (its ciphertext part is already URL-encoded), as the site's own links carry it.</summary>
    public static string Url(string path, string token) => $"{path}?access_token={token}";

    /// <summary>Sends the request as Office Online does: time stamp plus proof signature over token, URL and time.</summary>
    public Task<HttpResponseMessage> SendAsOffice(HttpRequestMessage request, string token, bool badProof = false)
    {
        long ticks = DateTime.UtcNow.Ticks;
        string url = new Uri(Client.BaseAddress, request.RequestUri).AbsoluteUri.Replace("http://", "https://").ToUpperInvariant();
        byte[] tokenBytes = Encoding.UTF8.GetBytes(System.Web.HttpUtility.UrlDecode(token));
        byte[] urlBytes = Encoding.UTF8.GetBytes(url);
        var data = new List<byte>();
        data.AddRange(BigEndian(tokenBytes.Length)); data.AddRange(tokenBytes);
        data.AddRange(BigEndian(urlBytes.Length)); data.AddRange(urlBytes);
        data.AddRange(BigEndian(8)); data.AddRange(BitConverter.GetBytes(ticks).Reverse());
        byte[] signature = _proofKey.SignData(data.ToArray(), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        if (badProof)
        {
            signature[0] ^= 0xFF;
        }
        request.Headers.Add("X-WOPI-TimeStamp", ticks.ToString());
        request.Headers.Add("X-WOPI-Proof", Convert.ToBase64String(signature));
        request.Headers.Add("X-WOPI-ProofOld", Convert.ToBase64String(signature));
        return Client.SendAsync(request);
    }

    private static byte[] BigEndian(int value) => BitConverter.GetBytes(value).Reverse().ToArray();

    private static int FreePort() => FreePorts.Next();

    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
        _discovery.Close();
        ServicePointManager.ServerCertificateValidationCallback = null;
        _front.Dispose();
        _cloud.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _configService.DisposeAsync().AsTask().GetAwaiter().GetResult();
        _proofKey.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("wopi site")]
public class WopiSiteCollection : ICollectionFixture<WopiSite>
{
}
