/*
 * Drives the connector's web app through the fixture's test client. The fixture records each call
 * made to the check-in/check-out service in CicoCalls, so tests can check the path, host and
 * payload the routes sent. Signed adds the zone-secret hash and a timestamp. The refusal tests
 * vary the secret, the timestamp age and where the timestamp sits in the query, and each variation
 * gets its own status code.
 */
using System.Net;
using System.Net.Http.Json;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Web.Tests;

/// <summary>
/// The connector's routes through its own pipeline, as far as this machine goes. Item, upload, share
/// and favorite routes need the Windows identity the host signs in (Negotiate) and then impersonate
/// it; no such identity exists here, so those jobs stop at the cookie scheme. The check-in/check-out
/// admin routes are signed with the zone secret and run fully.
/// </summary>
[Collection("cifs-site")]
public class SiteTests(SiteFixture connector)
{
    [Fact]
    public async Task Home_page_names_the_connector()
    {
        using var response = await connector.CreateClient().GetAsync("/");

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Contains("CifsConnector", await response.Content.ReadAsStringAsync());
    }

    [Fact]
    public async Task Capabilities_include_check_in_check_out_while_it_is_enabled()
    {
        var body = await connector.CreateClient().GetStringAsync("/v3/capabilities");

        Assert.Contains("\"CreateFolder\"", body);
        Assert.Contains("\"CICO\"", body);
    }

    [Fact]
    public async Task Heartbeat_asks_the_check_in_check_out_service_whether_it_is_alive()
    {
        // The body comes from the route, and CicoCalls shows that it went to IsAlive on the
        // service.
        using var response = await connector.CreateClient().GetAsync(connector.Signed("/v3/CICO/GetHeartbeat"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal("Success", await response.Content.ReadAsStringAsync());
        Assert.Contains(connector.CicoCalls, c => c.Path == "/cico/IsAlive");
    }

    [Fact]
    public async Task Release_lock_unlocks_the_file_as_the_service_account()
    {
        var file = new { FilePath = @"\\fileserver\share\docs\release.docx", Owner = @"DOMAIN\alice" };

        using var response = await connector.CreateClient().PostAsync(connector.Signed("/v3/CICO/ReleaseFileLock"), JsonContent.Create(file));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        // The file path and the owner must reach the service unchanged.
        Assert.Contains(connector.CicoCalls, c => c.Path == "/cico/UnlockFileWithServiceAccount"
                                                  && c.Payload.FilePath == file.FilePath && c.Payload.Owner == file.Owner);
    }

    [Fact]
    public async Task Clean_up_answers_200_for_a_folder_with_checked_out_files_and_204_without()
    {
        var client = connector.CreateClient();

        // The fixture's service answers differently for these two folders, so the route's status
        // follows whether checked-out files were found.
        using var withFiles = await client.PostAsync(connector.Signed("/v3/CICO/CleanUpRequest"), JsonContent.Create(new { FilePath = @"\\fileserver\share\docs" }));
        using var without = await client.PostAsync(connector.Signed("/v3/CICO/CleanUpRequest"), JsonContent.Create(new { FilePath = @"\\fileserver\share\empty" }));

        Assert.Equal(HttpStatusCode.OK, withFiles.StatusCode);
        Assert.Equal(HttpStatusCode.NoContent, without.StatusCode);
    }

    [Fact]
    public async Task Endpoint_refresh_rereads_the_service_endpoint()
    {
        // Writes a new endpoint into the state file. The refresh must reread it so the heartbeat
        // after it goes to the new host.
        connector.WriteSettings("cico-service.state.json", "state.cico-service", new Dictionary<string, object> { ["Endpoint"] = "http://cico2.test/" });

        using var response = await connector.CreateClient().GetAsync(connector.Signed("/v3/CICO/RefreshCICOEndpoint"));
        using var heartbeat = await connector.CreateClient().GetAsync(connector.Signed("/v3/CICO/GetHeartbeat"));

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(HttpStatusCode.OK, heartbeat.StatusCode);
        Assert.Contains(connector.CicoCalls, c => c.Path == "/cico/IsAlive" && c.Host == "cico2.test");
    }

    [Fact]
    public async Task Admin_routes_refuse_a_bad_hash_with_401_and_a_stale_timestamp_with_403()
    {
        var client = connector.CreateClient();
        // A random GUID's bytes in base64, a secret the route cannot match.
        var otherSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray());

        using var badHash = await client.GetAsync(connector.Signed("/v3/CICO/GetHeartbeat", secret: otherSecret));
        // Signed with the right secret but three minutes in the past, so only the timestamp is
        // rejected. That gets 403, unlike a bad or missing hash, which gets 401.
        using var stale = await client.GetAsync(connector.Signed("/v3/CICO/GetHeartbeat", DateTime.UtcNow.AddMinutes(-3)));
        using var unsigned = await client.GetAsync("/v3/CICO/GetHeartbeat");

        Assert.Equal(HttpStatusCode.Unauthorized, badHash.StatusCode);
        Assert.Equal(HttpStatusCode.Forbidden, stale.StatusCode);
        Assert.Equal(HttpStatusCode.Unauthorized, unsigned.StatusCode);
    }

    [Fact]
    public async Task Admin_routes_refuse_a_timestamp_added_after_the_hash()
    {
        var url = "http://localhost/v3/CICO/GetHeartbeat?zoneid=z1";
        // The hash covers the URL without the timestamp, and the timestamp is appended after h.
        // The route must answer 401 instead of accepting the unsigned parameter.
        var link = url + "&h=" + System.Web.HttpUtility.UrlEncode(MeldaRix.Libraries.StorageCenter.OnPremise.Sign(new Uri(url), connector.ZoneSecret))
                   + "&timestamp=" + DateTime.UtcNow.Ticks;

        using var response = await connector.CreateClient().GetAsync(link);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task Item_upload_share_and_favorite_routes_stop_at_the_windows_sign_in()
    {
        var client = connector.CreateClient();
        var requests = new[]
        {
            // browse
            new HttpRequestMessage(HttpMethod.Get, "/v3/Items(abc)"),
            new HttpRequestMessage(HttpMethod.Get, "/v3/Items/ByPath?path=/srv/shares"),
            new HttpRequestMessage(HttpMethod.Get, "/v3/Items(abc)/Children"),
            new HttpRequestMessage(HttpMethod.Get, "/v3/Items(abc)/Breadcrumbs"),
            // change
            new HttpRequestMessage(HttpMethod.Post, "/v3/Items(abc)/Folder") { Content = JsonContent.Create(new { Name = "new" }) },
            new HttpRequestMessage(HttpMethod.Patch, "/v3/Items(abc)") { Content = JsonContent.Create(new { Name = "renamed" }) },
            new HttpRequestMessage(HttpMethod.Delete, "/v3/Items(abc)"),
            new HttpRequestMessage(HttpMethod.Post, "/v3/Items(abc)/Copy?targetid=def"),
            // download, upload
            new HttpRequestMessage(HttpMethod.Get, "/v3/Items(abc)/Download"),
            new HttpRequestMessage(HttpMethod.Get, "/v3/Items(abc)/Upload?method=Threaded"),
            new HttpRequestMessage(HttpMethod.Post, "/upload.aspx"),
            new HttpRequestMessage(HttpMethod.Post, "/upload-streaming-2.aspx"),
            new HttpRequestMessage(HttpMethod.Post, "/v3/ThreadedFile?uploadid=u1"),
            // share, favorite
            new HttpRequestMessage(HttpMethod.Post, "/v3/Shares") { Content = JsonContent.Create(new { Items = Array.Empty<object>() }) },
            new HttpRequestMessage(HttpMethod.Post, "/v3/Users(u1)/Favorites") { Content = JsonContent.Create(new { }) },
        };

        foreach (var request in requests)
        {
            using var response = await client.SendAsync(request);
            // Any status other than 401 fails with the method, the URI and the status in the
            // message.
            Assert.True(response.StatusCode == HttpStatusCode.Unauthorized, request.Method + " " + request.RequestUri + " answered " + response.StatusCode);
        }
    }

    [Fact]
    public async Task A_threaded_chunk_with_an_unknown_grant_is_told_to_start_a_new_upload()
    {
        // The same route without ut answers 401 above; with a ut grant it gets past the sign-in,
        // and an unknown grant gets 409 with a restart message.
        using var response = await connector.CreateClient().PostAsync("/v3/ThreadedFile?uploadid=u1&ut=unknown", new ByteArrayContent([1, 2, 3]));

        Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        Assert.Contains("Start a new upload", await response.Content.ReadAsStringAsync());
    }
}
