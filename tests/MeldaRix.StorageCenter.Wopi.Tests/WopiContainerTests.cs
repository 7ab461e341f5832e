/*
 * Drives the WOPI container routes of the started site against folders seeded in site.Cloud,
 * checking the JSON answers and the folders left in the cloud. Links the site answers are followed
 * back into the same site. TokenOf takes the access_token value out of the link's URL, and Follow
 * sends the link's path and query with that token. Created items are therefore opened with the
 * tokens the site itself issued.
 */
using System.Net;
using System.Text.Json;
using MeldaRix.Storage.Wopi.Models.BaseInfo;

namespace MeldaRix.StorageCenter.Wopi.Tests;

/// <summary>
/// Container routes on folders held by the cloud-API stand-in, sent as Office Online sends them.
/// </summary>
[Collection("wopi site")]
public class WopiContainerTests(WopiSite site)
{
    /// <summary>
    /// Builds a container token by folder name alone, granting every create, delete and rename
    /// right; the folder id comes from the request URL.
    /// </summary>
    private static string ContainerToken(string name) => WopiSite.Token(new BaseContainerInfo
    {
        FolderName = name, OwnerId = "u1", WopiEndpoint = WopiSite.WopiEndpoint, UserCanCreateChildFolders = true,
        UserCanCreateChildFile = true, UserCanDeleteFolder = true, UserCanRenameFolder = true,
        MeldaRixUrl = WopiSite.MeldaRixUrl, ZoneId = WopiSite.ZoneId, DateTimeRequestMade = DateTime.UtcNow,
    });

    private Task<HttpResponseMessage> Get(string path, string token) =>
        site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, WopiSite.Url(path, token)), token);

    private Task<HttpResponseMessage> Post(string id, string token, string operation, params (string Name, string Value)[] headers)
    {
        // Each POST carries an empty byte body, with the operation named in X-WOPI-Override.
        var request = new HttpRequestMessage(HttpMethod.Post, WopiSite.Url($"/wopi/containers/{id}", token)) { Content = new ByteArrayContent(Array.Empty<byte>()) };
        request.Headers.Add("X-WOPI-Override", operation);
        foreach (var (name, value) in headers)
        {
            request.Headers.Add(name, value);
        }
        return site.SendAsOffice(request, token);
    }

    private static async Task<JsonElement> Json(HttpResponseMessage response)
    {
        string body = await response.Content.ReadAsStringAsync();
        // Checks for OK before parsing, with status and body as the message, so a failed route
        // shows the site's error text rather than a JSON parse error.
        Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + body);
        return JsonDocument.Parse(body).RootElement;
    }

    [Fact]
    public async Task Children_and_ancestry_list_the_cloud_folders_with_links_back_to_the_site()
    {
        string work = site.SeedFolder("Work");
        string sub = site.SeedFolder("Drafts", work);
        // Uploaded through the site, so the child file's link must name the StreamID the upload
        // returned.
        var uploaded = await site.UploadFile("plan.docx", "p"u8.ToArray(), work);

        var children = await Json(await Get($"/wopi/containers/{work}/children", await site.TokenFromCloud(work)));
        // Children uses a token from the cloud and ancestry a locally built one; the ancestors of
        // Drafts come back root first, Root then Work.
        var ancestry = await Json(await Get($"/wopi/containers/{sub}/ancestry", ContainerToken("Drafts")));

        var file = Assert.Single(children.GetProperty("ChildFiles").EnumerateArray());
        Assert.Equal("plan.docx", file.GetProperty("Name").GetString());
        Assert.StartsWith($"https://wopi.meldarix.test/WopiServer/wopi/files/{uploaded["StreamID"]}?", file.GetProperty("Url").GetString());
        Assert.Equal("Drafts", Assert.Single(children.GetProperty("ChildContainers").EnumerateArray()).GetProperty("Name").GetString());
        Assert.Equal(new[] { "Root", "Work" }, ancestry.GetProperty("AncestorsWithRootFirst").EnumerateArray().Select(a => a.GetProperty("Name").GetString()));
    }

    /// <summary>The access token a link the site answered carries.</summary>
    private static string TokenOf(JsonElement link) => link.GetProperty("Url").GetString().Split("access_token=")[1].Split('&')[0];

    /// <summary>Follows a link the site answered (on the zone's WOPI server, which the test site is), signed as Office Online signs it.</summary>
    private Task<HttpResponseMessage> Follow(JsonElement link)
    {
        var url = new Uri(link.GetProperty("Url").GetString());
        // The link must point at the WOPI endpoint's host before only its path and query are sent
        // to the test site.
        Assert.Equal(new Uri(WopiSite.WopiEndpoint).Host, url.Host);
        return site.SendAsOffice(new HttpRequestMessage(HttpMethod.Get, url.PathAndQuery), TokenOf(link));
    }

    [Fact]
    public async Task Child_file_and_container_are_created_in_the_root_folder_with_links_that_open_them_the_container_link_creating_a_file_in_it_and_the_container_renamed_and_deleted_in_the_cloud()
    {
        string work = CloudApiStandIn.Store.RootId;
        string token = await site.TokenFromCloud(work);

        var file = await Json(await Post(work, token, "CREATE_CHILD_FILE", ("X-WOPI-SuggestedTarget", "notes.docx")));
        Assert.Equal("notes.docx", file.GetProperty("Name").GetString());
        Assert.Contains(site.Cloud.ChildrenOf(work), i => i.Item.Name == "notes.docx");
        // Following the returned file link gives CheckFileInfo for the new file.
        Assert.Equal("notes.docx", (await Json(await Follow(file))).GetProperty("BaseFileName").GetString());

        var created = await Json(await Post(work, token, "CREATE_CHILD_CONTAINER", ("X-WOPI-SuggestedTarget", "Q3")));
        var child = Assert.Single(site.Cloud.ChildrenOf(work), i => i.Item.Name == "Q3");
        Assert.Equal("Q3", created.GetProperty("ContainerPointer").GetProperty("Name").GetString());
        Assert.Equal("Q3", (await Json(await Follow(created.GetProperty("ContainerPointer")))).GetProperty("Name").GetString());
        // The token taken from the new container's link must let a file be created inside it.
        var inner = await Json(await Post(child.Item.Id, TokenOf(created.GetProperty("ContainerPointer")), "CREATE_CHILD_FILE", ("X-WOPI-SuggestedTarget", "inner.docx")));
        Assert.Equal("inner.docx", (await Json(await Follow(inner))).GetProperty("BaseFileName").GetString());

        // Rename and delete use tokens naming the folder as it stands at each step, Q3 before the
        // rename and Q4 after.
        var renamed = await Json(await Post(child.Item.Id, ContainerToken("Q3"), "RENAME_CONTAINER", ("X-WOPI-RequestedName", "Q4")));
        Assert.Equal("Q4", renamed.GetProperty("Name").GetString());
        Assert.Equal("Q4", site.Cloud.Items[child.Item.Id].Item.Name);

        Assert.Equal(HttpStatusCode.OK, (await Post(child.Item.Id, ContainerToken("Q4"), "DELETE_CONTAINER")).StatusCode);
        Assert.DoesNotContain(site.Cloud.ChildrenOf(work), i => i.Item.Id == child.Item.Id);
    }
}
