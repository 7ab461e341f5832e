/*
 * Exercises the configuration site's JSON API with a client that is not signed in. Reads must
 * carry a hash made by the fixture's HashedUrl, and writes must carry signed headers from
 * SignedRequest, both built from the zone passphrase unless another one is passed. Update tests
 * put a body and read it back through the matching read path, so they depend on both directions
 * working. The replay test gives two signed requests the same nonce to show that a nonce accepted
 * once is refused the second time.
 */
using System.Net;
using MeldaRix.Libraries.ConfigService;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Web.Configuration.Tests;

[Collection("Site")]
public class ApiTests(SiteFixture site)
{
    /// <summary>The API bodies are JSON strings holding the serialized object, as 002's client sends them.</summary>
    private static string Body(object value) => JsonConvert.SerializeObject(JsonConvert.SerializeObject(value));

    [Fact]
    public async Task Capabilities_list_edge_server_and_signed_mutations()
    {
        // Read with a plain client, so this endpoint answers without any hash.
        string json = await site.CreateClient().GetStringAsync("api/Capabilities");

        Assert.Equal("[0,1]", json);
    }

    /// <summary>
    /// Each read path must answer 200 with a JSON object when hashed with the right passphrase, and
    /// 403 both without a hash and with a hash made from another passphrase.
    /// </summary>
    [Theory]
    [InlineData("api/StorageZoneConfig")]
    [InlineData("api/StorageCenterConfig")]
    [InlineData("api/CIFSConfig")]
    [InlineData("api/SharePointConfig/GetSharePointConfig")]
    [InlineData("api/ConnectorsConfig")]
    [InlineData("api/CloudStorageUploaderConfig")]
    [InlineData("api/FilePreviewsConfig")]
    public async Task Config_reads_answer_with_the_hash_and_refuse_without_it(string path)
    {
        var client = site.CreateClient();

        var signed = await client.GetAsync(site.HashedUrl(path));
        var unsigned = await client.GetAsync(path);
        var wrongPassPhrase = await client.GetAsync(site.HashedUrl(path, "Other-Pass-1!"));

        Assert.Equal(HttpStatusCode.OK, signed.StatusCode);
        Assert.StartsWith("{", await signed.Content.ReadAsStringAsync());
        Assert.Equal(HttpStatusCode.Forbidden, unsigned.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, wrongPassPhrase.StatusCode);
    }

    [Fact]
    public async Task Config_reads_refuse_parameters_added_after_the_hash()
    {
        // The hash covers the query it was made for, so a parameter appended afterwards turns a
        // valid URL into a 403.
        var appended = await site.CreateClient().GetAsync(site.HashedUrl("api/StorageCenterConfig") + "&id=2");

        Assert.Equal(HttpStatusCode.Forbidden, appended.StatusCode);
    }

    /// <summary>
    /// Each row gives the update path, the body, the path to read it back from, and a fragment the
    /// read must contain, written as it appears in the JSON answer: the backslashes of the share
    /// path come back escaped, and SharePoint answers with camel-case writeEnabled.
    /// </summary>
    public static TheoryData<string, string, string, string> ConfigUpdates => new()
    {
        { "api/ConnectorsConfig", Body(new { WhiteList = @"\\files\share", BlackList = @"\\files\private" }), "api/ConnectorsConfig", @"\\\\files\\private" },
        { "api/SharePointConfig", Body(new { ReadEnabled = "true", WriteEnabled = "false" }), "api/SharePointConfig/GetSharePointConfig", "\"writeEnabled\":\"false\"" },
        { "api/CIFSConfig", Body(new { ReadEnabled = "true", WriteEnabled = "true", CICOforCIFSenabled = "false", ServiceAccountUserName = "svc-cico" }), "api/CIFSConfig", "svc-cico" },
        { "api/CloudStorageUploaderConfig", Body(new { S3EndpointAddress = "http://127.0.0.1:4569", StorageProvider = "AmazonS3" }), "api/CloudStorageUploaderConfig", "http://127.0.0.1:4569" },
        { "api/FilePreviewsConfig", Body(new { owaUrl = "", wopiUrl = "http://127.0.0.1:5085/", previewProvider = "Collabora" }), "api/FilePreviewsConfig", "127.0.0.1:5085" },
    };

    [Theory]
    [MemberData(nameof(ConfigUpdates))]
    public async Task Config_updates_with_signed_headers_are_saved(string path, string body, string readPath, string expected)
    {
        var client = site.CreateClient();

        var update = await client.SendAsync(site.SignedRequest(HttpMethod.Put, path, body));

        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        // The read uses the hashed readPath, which for SharePoint differs from the update path.
        Assert.Contains(expected, await client.GetStringAsync(site.HashedUrl(readPath)));
    }

    /// <summary>
    /// Reads a whole config, changes only its storage location at the given JSON path and puts the
    /// whole object back. The path's length makes the folder unique: api/StorageCenterConfig has 23
    /// characters and gives storage-23, while api/StorageZoneConfig gives storage-21.
    /// </summary>
    [Theory]
    [InlineData("api/StorageCenterConfig", "storageLocation")]
    [InlineData("api/StorageZoneConfig", "zoneConfig.storageLocation")]
    public async Task Whole_configs_are_read_changed_and_written_back(string path, string storageLocation)
    {
        var client = site.CreateClient();
        var config = JObject.Parse(await client.GetStringAsync(site.HashedUrl(path)));
        string location = Path.Combine(site.Root, "storage-" + path.Length);
        ((JValue)config.SelectToken(storageLocation)!).Value = location;

        // config.ToString() yields JSON text, and SerializeObject wraps it as a string literal,
        // the same body shape that Body produces.
        var update = await client.SendAsync(site.SignedRequest(HttpMethod.Put, path, JsonConvert.SerializeObject(config.ToString())));

        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        // JsonConvert.ToString quotes and escapes the path the way it appears inside the JSON
        // answer.
        Assert.Contains(JsonConvert.ToString(location), await client.GetStringAsync(site.HashedUrl(path)));
    }

    /// <summary>
    /// Checks the signature rules in turn: no headers, a signature made from another passphrase, a
    /// first use of a nonce, and the same nonce used again. The final read shows that neither
    /// refused body was stored.
    /// </summary>
    [Fact]
    public async Task Mutations_without_a_valid_signature_are_refused()
    {
        var client = site.CreateClient();
        string body = Body(new { WhiteList = "*", BlackList = @"\\refused" });
        string nonce = ConfigServiceRequestSignature.NewNonce();

        var noSignature = await client.PutAsync("api/ConnectorsConfig", new StringContent(body, System.Text.Encoding.UTF8, "application/json"));
        var wrongPassPhrase = await client.SendAsync(site.SignedRequest(HttpMethod.Put, "api/ConnectorsConfig", body, "Other-Pass-1!"));
        // This request and the replay are each signed correctly for their own bodies; only the
        // nonce is shared, so the replay's 403 comes from the reused nonce.
        var first = await client.SendAsync(site.SignedRequest(HttpMethod.Put, "api/ConnectorsConfig", Body(new { WhiteList = "*", BlackList = "" }), nonce: nonce));
        var replayed = await client.SendAsync(site.SignedRequest(HttpMethod.Put, "api/ConnectorsConfig", body, nonce: nonce));

        Assert.Equal(HttpStatusCode.Forbidden, noSignature.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, wrongPassPhrase.StatusCode);
        Assert.Equal(HttpStatusCode.OK, first.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, replayed.StatusCode);
        Assert.DoesNotContain("refused", await client.GetStringAsync(site.HashedUrl("api/ConnectorsConfig")));
    }

    /// <summary>
    /// Each info path takes a JSON array of objects with one property named after the path, holding
    /// a Key and a Value that is itself JSON text; the listing must then contain the key.
    /// </summary>
    [Theory]
    [InlineData("api/StorageCenterInfo", "storageCenterInfo")]
    [InlineData("api/CIFSInfo", "cifsInfo")]
    [InlineData("api/SharePointInfo", "sharePointInfo")]
    [InlineData("api/QueueServerInfo", "queueServerInfo")]
    public async Task Info_lists_are_written_and_listed(string path, string property)
    {
        var client = site.CreateClient();
        string body = Body(new[] { new Dictionary<string, object> { [property] = new { Key = "entry-1", Value = "{\"hostname\":\"zc1\"}" } } });

        var update = await client.SendAsync(site.SignedRequest(HttpMethod.Put, path, body));

        Assert.Equal(HttpStatusCode.OK, update.StatusCode);
        Assert.Contains("entry-1", await client.GetStringAsync(site.HashedUrl(path)));
    }
}
