/*
 * Checks WOPI routes that the site answers from the access token alone, and requests it must
 * refuse. Tokens are built locally with WopiSite.Token. Each refusal test changes one thing from a
 * valid request: the token's bytes, its age, the file id in the URL or the proof signature.
 */
using System.Net;
using System.Text.Json;
using MeldaRix.Storage.Wopi.Models.BaseInfo;

namespace MeldaRix.StorageCenter.Wopi.Tests;

/// <summary>
/// Routes answered from the access token itself (CheckContainerInfo, CheckEcosystem) and the
/// ecosystem pointers, sent to the started site as Office Online sends them.
/// </summary>
[Collection("wopi site")]
public class WopiRouteTests(WopiSite site)
{
    /// <summary>
    /// A complete file token, editable, in folder fo1, for the test site's zone.
    /// </summary>
    private static BaseFileInfo File(string id) => new()
    {
        FileId = id, StreamId = id, FileName = "report.docx", FileSizeInBytes = "42", FileHash = "h1",
        UserId = "u1", UserName = "User One", CanUserEdit = true, FolderId = "fo1",
        MeldaRixUrl = WopiSite.MeldaRixUrl, ZoneId = WopiSite.ZoneId, DateTimeRequestMade = DateTime.UtcNow,
    };

    private static async Task<JsonElement> Json(HttpResponseMessage response) =>
        JsonDocument.Parse(await response.Content.ReadAsStringAsync()).RootElement;

    [Fact]
    public async Task CheckContainerInfo_answers_the_WOPI_container_description()
    {
        // UserCanDeleteFolder is left at its default, so UserCanDelete must come back false while
        // create-child is true.
        string token = WopiSite.Token(new BaseContainerInfo
        {
            FolderName = "Reports", OwnerId = "u1", WopiEndpoint = "http://127.0.0.1:5085", UserCanCreateChildFolders = true,
            UserCanRenameFolder = true, MeldaRixUrl = WopiSite.MeldaRixUrl, ZoneId = WopiSite.ZoneId, DateTimeRequestMade = DateTime.UtcNow,
        });
        var response = await site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url("/wopi/containers/fo1", token)), token);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        var json = await Json(response);
        Assert.Equal("Reports", json.GetProperty("Name").GetString());
        Assert.True(json.GetProperty("UserCanCreateChildContainer").GetBoolean());
        Assert.False(json.GetProperty("UserCanDelete").GetBoolean());
    }

    [Fact]
    public async Task Ecosystem_pointer_of_a_file_leads_to_CheckEcosystem_and_the_root_container()
    {
        string token = WopiSite.Token(File("fi3"));
        var pointer = await site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url("/wopi/files/fi3/ecosystem_pointer", token)), token);
        Assert.Equal(HttpStatusCode.OK, pointer.StatusCode);
        string ecosystemUrl = (await Json(pointer)).GetProperty("Url").GetString();
        // The token is taken as everything after access_token=, which holds only while it is the
        // last parameter of the pointer URL.
        string ecosystemToken = ecosystemUrl.Substring(ecosystemUrl.IndexOf("access_token=") + "access_token=".Length);

        // Only the path of the pointer URL is kept and rebuilt with WopiSite.Url, so the call
        // reaches the test site with the ecosystem token.
        var response = await site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url(new Uri(ecosystemUrl).AbsolutePath, ecosystemToken)), ecosystemToken);

        Assert.Equal(HttpStatusCode.OK, response.StatusCode);
        Assert.True((await Json(response)).GetProperty("SupportsContainers").GetBoolean());

        // The root container pointer lies under the same ecosystem path and takes the same token.
        var root = await site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url(new Uri(ecosystemUrl).AbsolutePath + "/root_container_pointer", ecosystemToken)), ecosystemToken);

        Assert.Equal(HttpStatusCode.OK, root.StatusCode);
        Assert.Equal("Root", (await Json(root)).GetProperty("ContainerPointer").GetProperty("Name").GetString());
    }
}

/// <summary>
/// Requests the site must refuse.
/// </summary>
[Collection("wopi site")]
public class WopiRefusalTests(WopiSite site)
{
    /// <summary>
    /// made sets the token's creation time, which the expiry test moves into the past.
    /// </summary>
    private static BaseFileInfo File(DateTime made) => new()
    {
        FileId = "fi9", StreamId = "fi9", FileName = "report.docx", FileSizeInBytes = "1", UserId = "u1",
        MeldaRixUrl = WopiSite.MeldaRixUrl, ZoneId = WopiSite.ZoneId, DateTimeRequestMade = made,
    };

    [Fact]
    public async Task A_token_that_does_not_decrypt_is_refused()
    {
        string token = WopiSite.Token(File(DateTime.UtcNow));
        // Replacing the last eight characters keeps the length but stops the token decrypting.
        string tampered = token.Substring(0, token.Length - 8) + "AAAAAAAA";

        // Sent through site.Client, not SendAsOffice.
        var response = await site.Client.GetAsync(WopiSite.Url("/wopi/files/fi9", tampered));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task An_expired_token_is_refused()
    {
        // Two days old, which must lie outside the age the site accepts.
        string token = WopiSite.Token(File(DateTime.UtcNow.AddDays(-2)));

        var response = await site.Client.GetAsync(WopiSite.Url("/wopi/files/fi9", token));

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task A_file_token_for_another_file_is_refused()
    {
        string token = WopiSite.Token(File(DateTime.UtcNow));

        // The token is for fi9 but the URL asks for other1.
        var response = await site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url("/wopi/files/other1", token)), token);

        Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
    }

    [Fact]
    public async Task A_bad_proof_signature_is_refused()
    {
        string token = WopiSite.Token(File(DateTime.UtcNow));

        // The token is valid here, so the 500 with reason Proof Key Validation failure comes from
        // the bad proof alone.
        var response = await site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url("/wopi/files/fi9", token)), token, badProof: true);

        Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        Assert.Equal("Proof Key Validation failure", response.ReasonPhrase);
    }
}
