/*
 * Drives the WOPI file routes of the started site against the cloud held in site.Cloud. Each test
 * seeds items and builds an access token locally or gets one from the cloud. It sends through
 * SendAsOffice and checks both the HTTP answer and the items left in the cloud. Tests in the wopi
 * site collection share one WopiSite, so each seeds its own file and uses the id SeedFile returns.
 */
using System.Net;
using System.Text;
using System.Text.Json;
using MeldaRix.Storage.Wopi.Models.BaseInfo;

namespace MeldaRix.StorageCenter.Wopi.Tests;

/// <summary>
/// Jobs that reach the cloud-API stand-in (bootstrapper, items, file locks) through the SDK
/// replacement and the storage center's proxy, sent to the started site as Office Online sends them.
/// </summary>
[Collection("wopi site")]
public class WopiCloudJobTests(WopiSite site)
{
    /// <summary>
    /// The file description a token carries; the defaults give an editable two-byte report.docx
    /// with SupportsCICO set, in folder fotop, for the test site's zone.
    /// </summary>
    private static BaseFileInfo FileOf(string id, string name = "report.docx", int size = 2) => new()
    {
        FileSizeInBytes = size.ToString(), MeldaRixSubDomain = "acme", MeldaRixControlPlane = "meldarix.test",
        FileId = id, StreamId = id, FileName = name, UserId = "u1", UserName = "User One", CanUserEdit = true, SupportsCICO = true,
        FolderId = "fotop", MeldaRixUrl = WopiSite.MeldaRixUrl, ZoneId = WopiSite.ZoneId, DateTimeRequestMade = DateTime.UtcNow,
    };

    [Fact]
    public async Task CheckFileInfo_describes_the_file_as_the_cloud_has_it_now()
    {
        byte[] content = new byte[42];
        string id = site.SeedFile("report.docx", content);
        // The token claims 1 byte and hash "stale" while the cloud holds 42 bytes, so the asserts
        // below pass only if Size and Version come from the cloud.
        var stale = FileOf(id, size: 1);
        stale.FileHash = "stale";
        string token = WopiSite.Token(stale);

        var response = await site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url($"/wopi/files/{id}", token)), token);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var json = JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;
        Assert.Equal("report.docx", json.GetProperty("BaseFileName").GetString());
        Assert.Equal(42, json.GetProperty("Size").GetInt64());
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.MD5.HashData(content)).ToLowerInvariant(), json.GetProperty("Version").GetString());
        Assert.True(json.GetProperty("SupportsLocks").GetBoolean());
    }

    [Fact]
    public async Task GetFile_streams_the_cloud_content_with_its_version()
    {
        // A fresh GUID makes the content unique, so a match cannot come from another test's file.
        byte[] content = Encoding.UTF8.GetBytes("quarterly figures " + Guid.NewGuid());
        string id = site.SeedFile("q.docx", content);
        string token = WopiSite.Token(FileOf(id, "q.docx"));

        var response = await site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url($"/wopi/files/{id}/contents", token)), token);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.Equal(content, await response.Content.ReadAsByteArrayAsync());
        // The header carries the same lowercase hex MD5 form as CheckFileInfo's Version.
        Assert.Equal(Convert.ToHexString(System.Security.Cryptography.MD5.HashData(content)).ToLowerInvariant(),
            response.Headers.GetValues("X-WOPI-ItemVersion").Single());
    }

    [Fact]
    public async Task Lock_refresh_relock_and_unlock_keep_the_cloud_lock_and_the_lock_store_in_step()
    {
        string id = site.SeedFile("locked.docx", "v1"u8.ToArray());
        string token = WopiSite.Token(FileOf(id, "locked.docx"));

        // LOCK must set the cloud item's lock and also leave files under ItemsTable in the storage
        // location.
        Assert.Equal(HttpStatusCode.OK, (await Post(id, token, "LOCK", ("X-WOPI-Lock", "lock-A"))).StatusCode);
        Assert.NotNull(site.Cloud.Items[id].Lock);
        Assert.NotEmpty(Directory.EnumerateFiles(Path.Combine(site.StorageLocation, "ItemsTable"), "*", SearchOption.AllDirectories));
        Assert.Equal("lock-A", (await Post(id, token, "GET_LOCK")).Headers.GetValues("X-WOPI-Lock").Single());
        Assert.Equal(HttpStatusCode.OK, (await Post(id, token, "REFRESH_LOCK", ("X-WOPI-Lock", "lock-A"))).StatusCode);

        // A LOCK with a different id and no X-WOPI-OldLock conflicts and answers the lock already
        // held.
        var mismatch = await Post(id, token, "LOCK", ("X-WOPI-Lock", "lock-B"));
        Assert.Equal(HttpStatusCode.Conflict, mismatch.StatusCode);
        Assert.Equal("lock-A", mismatch.Headers.GetValues("X-WOPI-Lock").Single());

        // With X-WOPI-OldLock equal to the held lock, LOCK swaps lock-A for lock-B.
        Assert.Equal(HttpStatusCode.OK, (await Post(id, token, "LOCK", ("X-WOPI-Lock", "lock-B"), ("X-WOPI-OldLock", "lock-A"))).StatusCode);
        Assert.Equal("lock-B", (await Post(id, token, "GET_LOCK")).Headers.GetValues("X-WOPI-Lock").Single());

        // UNLOCK with the current id must clear the lock on the cloud item.
        Assert.Equal(HttpStatusCode.OK, (await Post(id, token, "UNLOCK", ("X-WOPI-Lock", "lock-B"))).StatusCode);
        Assert.Null(site.Cloud.Items[id].Lock);
    }

    [Fact]
    public async Task Saves_under_the_lock_change_the_file_itself_and_unlock_follows_them()
    {
        string id = site.SeedFile("edit.docx", "old"u8.ToArray());
        // Unlike the other tests, the token here is issued by the cloud, not built with FileOf.
        string token = await site.TokenFromCloud(id);
        Assert.Equal(HttpStatusCode.OK, (await Post(id, token, "LOCK", ("X-WOPI-Lock", "lock-P"))).StatusCode);

        // Each save is checked right after it, so the second one shows the first was overwritten,
        // not appended to.
        foreach (string saved in new[] { "first save", "second save" })
        {
            var request = new HttpRequestMessage(HttpMethod.Post, WopiSite.Url($"/wopi/files/{id}/contents", token)) { Content = new StringContent(saved) };
            request.Headers.Add("X-WOPI-Override", "PUT");
            request.Headers.Add("X-WOPI-Lock", "lock-P");
            Assert.Equal(HttpStatusCode.OK, (await site.SendAsOffice(request, token)).StatusCode);
            Assert.Equal(saved, Encoding.UTF8.GetString(site.Cloud.Items[id].Content));
        }

        Assert.Equal(HttpStatusCode.OK, (await Post(id, token, "UNLOCK", ("X-WOPI-Lock", "lock-P"))).StatusCode);
        Assert.Null(site.Cloud.Items[id].Lock);
    }

    [Fact]
    public async Task PutRelative_rename_and_delete_change_the_cloud_items()
    {
        string id = site.SeedFile("draft.docx", "d1"u8.ToArray());
        string token = WopiSite.Token(FileOf(id, "draft.docx"));

        var relative = new HttpRequestMessage(HttpMethod.Post, WopiSite.Url($"/wopi/files/{id}", token)) { Content = new ByteArrayContent("copy"u8.ToArray()) };
        relative.Headers.Add("X-WOPI-Override", "PUT_RELATIVE");
        relative.Headers.Add("X-WOPI-SuggestedTarget", "copy.docx");
        var created = await site.SendAsOffice(relative, token);
        Assert.Equal(HttpStatusCode.OK, created.StatusCode);
        // The copy is found by name and bytes among all cloud items.
        Assert.Contains(site.Cloud.Items.Values, i => i.Item.Name == "copy.docx" && i.Content.AsSpan().SequenceEqual("copy"u8));

        // RequestedName carries no extension; the cloud name must keep .docx, so "final" becomes
        // "final.docx".
        var renamed = await Post(id, token, "RENAME_FILE", ("X-WOPI-RequestedName", "final"));
        Assert.Equal(HttpStatusCode.OK, renamed.StatusCode);
        Assert.Equal("final.docx", site.Cloud.Items[id].Item.Name);

        Assert.Equal(HttpStatusCode.OK, (await Post(id, token, "DELETE")).StatusCode);
        Assert.False(site.Cloud.Items.ContainsKey(id));
    }

    /// <summary>
    /// Every file operation is a POST to the file URL with X-WOPI-Override naming it, plus any
    /// extra headers in the order given.
    /// </summary>
    private Task<HttpResponseMessage> Post(string id, string token, string operation, params (string Name, string Value)[] headers)
    {
        var request = new HttpRequestMessage(HttpMethod.Post, WopiSite.Url($"/wopi/files/{id}", token));
        request.Headers.Add("X-WOPI-Override", operation);
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }
        return site.SendAsOffice(request, token);
    }
}
