using System.Net;
using System.Security.Cryptography;
using System.Text;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Microsoft.AspNetCore.Mvc.Testing;

namespace MeldaRix.StorageCenter.Wopi.Tests;

/// <summary>
/// The WOPI site started through its own Program, with its settings in a temporary configs folder,
/// the lock store in a temporary folder, and Office Online's discovery XML served by a plain
/// stand-in on 127.0.0.1. Tokens are made with the code's own generator; requests are signed with
/// the stand-in's proof key, as Office Online signs them.
/// </summary>
public sealed class WopiSite : IDisposable
{
    public const string MeldaRixUrl = "https://acme.meldarix.localhost";

    private readonly string _root = Path.Combine(Path.GetTempPath(), "wopi-tests-" + Guid.NewGuid().ToString("N"));
    private readonly HttpListener _discovery = new();
    private readonly RSACryptoServiceProvider _proofKey = new(2048);
    private readonly WebApplicationFactory<Program> _factory;

    public HttpClient Client { get; }

    public WopiSite()
    {
        int port = FreePort();
        Directory.CreateDirectory(Path.Combine(_root, "configs"));
        CommonAppFolders.SetRoot(_root);
        File.WriteAllText(Path.Combine(_root, "configs", "wopi-server.settings.json"),
            $"{{ \"wopi-server\": {{ \"OfficeOnlineServerUri\": \"http://127.0.0.1:{port}/\" }} }}");
        File.WriteAllText(Path.Combine(_root, "configs", "storage-center.settings.json"),
            $"{{ \"storage-center\": {{ \"StorageLocation\": \"{_root}\" }} }}");

        string proofKey = Convert.ToBase64String(_proofKey.ExportCspBlob(false));
        string discoveryXml =
            "<wopi-discovery><net-zone name=\"external-https\"><app name=\"Word\">" +
            "<action name=\"view\" ext=\"docx\" urlsrc=\"https://oos.meldarix.localhost/wv/wordviewerframe.aspx?&lt;ui=UI_LLCC&amp;&gt;\"/>" +
            "<action name=\"edit\" ext=\"docx\" urlsrc=\"https://oos.meldarix.localhost/we/wordeditorframe.aspx?&lt;ui=UI_LLCC&amp;&gt;\"/>" +
            $"</app></net-zone><proof-key value=\"{proofKey}\" oldvalue=\"{proofKey}\"/></wopi-discovery>";
        _discovery.Prefixes.Add($"http://127.0.0.1:{port}/");
        _discovery.Start();
        _ = Task.Run(async () =>
        {
            while (_discovery.IsListening)
            {
                var ctx = await _discovery.GetContextAsync();
                byte[] body = Encoding.UTF8.GetBytes(discoveryXml);
                ctx.Response.ContentType = "text/xml";
                await ctx.Response.OutputStream.WriteAsync(body);
                ctx.Response.Close();
            }
        });

        _factory = new WebApplicationFactory<Program>();
        Client = _factory.CreateClient();
    }

    /// <summary>A full access token for the given session info, made by the WOPI code's generator.</summary>
    public static string Token(object info) => new AccessTokenGeneratorFactory(new Config()).Create().GenerateFullToken(info);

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
        byte[] signature = _proofKey.SignData(data.ToArray(), SHA256.Create());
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

    private static int FreePort()
    {
        var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
        listener.Start();
        int port = ((IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    public void Dispose()
    {
        Client.Dispose();
        _factory.Dispose();
        _discovery.Close();
        _proofKey.Dispose();
        try { Directory.Delete(_root, true); } catch (IOException) { }
    }
}

[CollectionDefinition("wopi site")]
public class WopiSiteCollection : ICollectionFixture<WopiSite>
{
}
