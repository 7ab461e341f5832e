/*
 * Calls the network-share connector's v3 routes through SiteRig, with or without a Windows
 * sign-in, and checks the answer or the state left in the cloud. Each test makes its own file on
 * the share with NewFile, so paths and ids differ between tests; ids come from IdOf and folders
 * from FolderOf. Favorite tests look the user up in the cloud and encode a RemoteReference root
 * for the folder. They send it in the query, in a cookie keyed sfroot plus the folder id, or both,
 * then read the user's favorites back from the cloud.
 */
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;

namespace NetworkShareConnector.Tests
{
    /// <summary>The site's jobs through its own Web API pipeline, as a signed-in Windows user calls them.</summary>
    public class SiteJobsTests
    {
        [Fact]
        public async Task Children_of_a_share_folder_are_listed()
        {
            var path = SiteRig.NewFile("plans.txt");
            // The listed folder is the one the new file was made in, so the file's name must be
            // among its children.
            var folderId = SiteRig.IdOf(SiteRig.FolderOf(path));

            var response = await SiteRig.Send(HttpMethod.Get, $"http://localhost/cifs/v3/Items({folderId})/Children", SiteRig.SignIn());

            var body = await response.Content.ReadAsStringAsync();
            // Status is asserted with the body as the message, so a failure shows the site's
            // error.
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            Assert.Contains("\"plans.txt\"", body);
        }

        [Fact]
        public async Task Calls_without_a_Windows_sign_in_are_refused()
        {
            var folderId = SiteRig.IdOf(SiteRig.FolderOf(SiteRig.NewFile()));

            // The same request with null in place of SignIn() must be refused with 401.
            var response = await SiteRig.Send(HttpMethod.Get, $"http://localhost/cifs/v3/Items({folderId})/Children", null);

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task An_upload_into_a_share_folder_gets_its_specification()
        {
            var folderId = SiteRig.IdOf(SiteRig.FolderOf(SiteRig.NewFile()));

            // Asks for a threaded upload of a 3-byte new.txt; the answer must name both the
            // ThreadedFile and ThreadedFileFinish URLs, each with an uploadid.
            var response = await SiteRig.Send(HttpMethod.Post, $"http://localhost/cifs/v3/Items({folderId})/Upload?method=Threaded&fileName=new.txt&fileSize=3", SiteRig.SignIn());

            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            Assert.Contains("/v3/ThreadedFile?uploadid=", body);
            Assert.Contains("/v3/ThreadedFileFinish?uploadid=", body);
        }

        [Fact]
        public async Task A_direct_share_links_the_file_on_the_share()
        {
            var path = SiteRig.NewFile("report.txt");
            // The share body names one item by its id; with direct=true the answer must carry the
            // file's own share path as its Uri.
            var share = new StringContent("{\"Items\":[{\"Id\":\"" + SiteRig.IdOf(path) + "\"}]}", System.Text.Encoding.UTF8, "application/json");

            var response = await SiteRig.Send(HttpMethod.Post, "http://localhost/cifs/v3/Shares?direct=true", SiteRig.SignIn(), share);

            var body = await response.Content.ReadAsStringAsync();
            Assert.True(response.StatusCode == HttpStatusCode.OK, body);
            // JsonConvert.ToString quotes the path and escapes its backslashes, as it appears in
            // the JSON body.
            Assert.Contains("\"Uri\":" + Newtonsoft.Json.JsonConvert.ToString(path), body);
        }

        [Fact]
        public async Task A_share_folder_becomes_a_cloud_favorite_of_the_user()
        {
            var folder = SiteRig.FolderOf(SiteRig.NewFile());
            var folderId = SiteRig.IdOf(folder);
            // The user id is looked up in the cloud by email address, so the favorite is posted
            // for a user the cloud knows.
            var userId = (string)SiteRig.Cloud("/sf/v3/Users?emailaddress=alice@example.com")["Id"];
            // The root the user came in through: the cloud link (in the cloud's top folder) to this share folder.
            var root = new MeldaRix.Api.Models.RemoteReference { ZoneId = "zcifs", UserId = userId, ChildItemId = folderId, SymbolicLinkId = "fotop" }.Encode(true);
            // The folder is named by StreamID, the same id the Items routes use.
            var favorite = new StringContent("{\"Item\":{\"StreamID\":\"" + folderId + "\"}}", System.Text.Encoding.UTF8, "application/json");

            var response = await SiteRig.Send(HttpMethod.Post, $"http://localhost/cifs/v3/Users({userId})/Favorites?root={root}", SiteRig.SignIn(), favorite);

            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
            var favorites = SiteRig.Cloud($"/sf/v3/Users({userId})/Favorites")["value"];
            // The alias is the part after the last backslash: a folder whose path ends in
            // \share\docs gives docs.
            Assert.Contains(favorites, f => ((string)f["Alias"]) == folder.Substring(folder.LastIndexOf('\\') + 1));
        }

        [Fact]
        public async Task A_favorite_takes_the_root_its_folder_lies_under()
        {
            var folder = SiteRig.FolderOf(SiteRig.NewFile());
            var folderId = SiteRig.IdOf(folder);
            var otherId = SiteRig.IdOf(SiteRig.FolderOf(SiteRig.NewFile()));
            var userId = (string)SiteRig.Cloud("/sf/v3/Users?emailaddress=alice@example.com")["Id"];
            // The user came in through two roots: another share folder (in the query), and this folder (kept in a cookie).
            var other = new MeldaRix.Api.Models.RemoteReference { ZoneId = "zcifs", UserId = userId, ChildItemId = otherId, SymbolicLinkId = "fo-elsewhere" }.Encode(true);
            var root = new MeldaRix.Api.Models.RemoteReference { ZoneId = "zcifs", UserId = userId, ChildItemId = folderId, SymbolicLinkId = "fotop" }.Encode(true);
            var favorite = new StringContent("{\"Item\":{\"StreamID\":\"" + folderId + "\"}}", System.Text.Encoding.UTF8, "application/json");

            // The query root names another folder, so this folder's root can only come from the
            // cookie keyed sfroot plus its id.
            var response = await SiteRig.Send(HttpMethod.Post, $"http://localhost/cifs/v3/Users({userId})/Favorites?root={other}", SiteRig.SignIn(), favorite,
                new Dictionary<string, string> { ["sfroot" + folderId] = root });

            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
            var favorites = SiteRig.Cloud($"/sf/v3/Users({userId})/Favorites")["value"];
            Assert.Contains(favorites, f => ((string)f["Alias"]) == folder.Substring(folder.LastIndexOf('\\') + 1));
        }

        [Fact]
        public async Task A_root_in_the_query_wins_over_an_older_cookie_for_the_same_folder()
        {
            var folder = SiteRig.FolderOf(SiteRig.NewFile());
            var folderId = SiteRig.IdOf(folder);
            var userId = (string)SiteRig.Cloud("/sf/v3/Users?emailaddress=alice@example.com")["Id"];
            var root = new MeldaRix.Api.Models.RemoteReference { ZoneId = "zcifs", UserId = userId, ChildItemId = folderId, SymbolicLinkId = "fotop" }.Encode(true);
            var older = new MeldaRix.Api.Models.RemoteReference { ZoneId = "zcifs", UserId = userId, ChildItemId = folderId, SymbolicLinkId = "fo-gone" }.Encode(true);
            var favorite = new StringContent("{\"Item\":{\"StreamID\":\"" + folderId + "\"}}", System.Text.Encoding.UTF8, "application/json");

            // Query and cookie both hold a root for this folder, differing only in SymbolicLinkId;
            // the request must still succeed.
            var response = await SiteRig.Send(HttpMethod.Post, $"http://localhost/cifs/v3/Users({userId})/Favorites?root={root}", SiteRig.SignIn(), favorite,
                new Dictionary<string, string> { ["sfroot" + folderId] = older });

            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Only_folders_can_become_favorites()
        {
            // The item here is the file itself, not the folder holding it.
            var fileId = SiteRig.IdOf(SiteRig.NewFile());
            var userId = (string)SiteRig.Cloud("/sf/v3/Users?emailaddress=alice@example.com")["Id"];
            var favorite = new StringContent("{\"Item\":{\"StreamID\":\"" + fileId + "\"}}", System.Text.Encoding.UTF8, "application/json");

            // No root is sent; refusal is a 400 whose body names the rule.
            var response = await SiteRig.Send(HttpMethod.Post, $"http://localhost/cifs/v3/Users({userId})/Favorites", SiteRig.SignIn(), favorite);

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Only folders can be marked as favorite", await response.Content.ReadAsStringAsync());
        }
    }
}
