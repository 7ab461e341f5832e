using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static SharePointConnector.Tests.SharePointRig;

namespace SharePointConnector.Tests
{
    /// <summary>The items jobs through the site's pipeline, on the SharePoint stand-in's files.</summary>
    [Collection("site")]
    public class ItemsTests
    {
        /// <summary>
        /// The connector's API base; endpoint names are appended to it.
        /// </summary>
        private const string Api = "http://localhost/sp/v3/";

        /// <summary>
        /// Appends the first six hex digits of a new Guid, e.g. "Team" becomes "Team-1a2b3c", so
        /// tests sharing the site's files never collide.
        /// </summary>
        private static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("n").Substring(0, 6);

        [Fact]
        public async Task By_path_gives_an_id_that_reads_the_folder_its_children_and_info()
        {
            string folder = "/Shared Documents/" + Unique("Team");
            Directory.CreateDirectory(Disk(folder));
            PutFile(folder + "/notes.txt", "hello");
            // The folder's id comes from its path, and the three requests below all reuse it.
            string id = await IdOf(folder);

            var item = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")"));
            var children = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/Children"));
            var info = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/Info"));

            Assert.Equal(folder.Substring(folder.LastIndexOf('/') + 1), (string)item["Name"]);
            Assert.Equal("notes.txt", (string)children["value"].Single()["Name"]);
            // "hello" is five bytes, so the single child reports FileSizeBytes 5.
            Assert.Equal(5L, (long)children["value"].Single()["FileSizeBytes"]);
            Assert.True((bool)info["CanAddFolder"]);
        }

        [Fact]
        public async Task The_site_root_resolves_a_path_under_it_to_the_same_item()
        {
            string folder = "/Shared Documents/" + Unique("Root");
            Directory.CreateDirectory(Disk(folder));
            PutFile(folder + "/x.txt", "x");

            // Reading the site root with setRoot=true returns the site item, named "Team Site".
            // Its Id is the base for the path lookup below.
            var site = await Json(await Send(HttpMethod.Get, Api + "Items(" + await IdOf("/") + ")?setRoot=true"));
            // ByPath takes a path relative to the root, so the leading slash is trimmed and the
            // path is escaped for the query string.
            var below = await Json(await Send(HttpMethod.Get, Api + "Items(" + (string)site["Id"] + ")/ByPath?path=" + Uri.EscapeDataString(folder.TrimStart('/') + "/x.txt")));

            Assert.Equal("Team Site", (string)site["Name"]);
            Assert.Equal(folder + "/x.txt", (string)below["Path"]);
        }

        [Fact]
        public async Task Parent_and_breadcrumbs_walk_up_to_the_site()
        {
            string folder = "/Shared Documents/" + Unique("Deep");
            Directory.CreateDirectory(Disk(folder));
            PutFile(folder + "/a.txt", "a");
            string id = await IdOf(folder + "/a.txt");

            var parent = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/Parent"));
            var crumbs = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/Breadcrumbs"));

            Assert.Equal(folder, (string)parent["Path"]);
            // Breadcrumbs run from the site root down to the item's parent and leave out the file
            // itself: "/", the library, then the folder.
            Assert.Equal(new[] { "/", "/Shared Documents", folder }, crumbs["value"].Select(c => (string)c["Path"]));
        }

        [Fact]
        public async Task Create_folder_makes_it_in_the_library()
        {
            string parent = await IdOf("/Shared Documents");
            string name = Unique("Budget");

            var created = await Json(await Send(HttpMethod.Post, Api + "Items(" + parent + ")/Folder", "{\"Name\":\"" + name + "\"}"));

            Assert.Equal(name, (string)created["Name"]);
            Assert.True(Directory.Exists(Disk("/Shared Documents/" + name)));
        }

        [Fact]
        public async Task Create_folder_refuses_a_name_sharepoint_forbids()
        {
            string parent = await IdOf("/Shared Documents");

            // '#' is refused in a folder name, which gives 400 rather than a created folder.
            var response = await Send(HttpMethod.Post, Api + "Items(" + parent + ")/Folder", "{\"Name\":\"a#b\"}");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task Patch_renames_a_file_and_moves_a_folder()
        {
            string file = "/Shared Documents/" + Unique("draft") + ".txt";
            PutFile(file, "draft");
            string folder = "/Shared Documents/" + Unique("Moving");
            Directory.CreateDirectory(Disk(folder));
            string newName = Unique("final") + ".txt";

            // A PATCH with only a new Name renames the item in place.
            var renamed = await Json(await Send(new HttpMethod("PATCH"), Api + "Items(" + await IdOf(file) + ")", "{\"Name\":\"" + newName + "\"}"));
            string name = folder.Substring(folder.LastIndexOf('/') + 1);
            // Keeping the same Name while giving a new Parent id moves the folder into /Archive.
            var moved = await Send(new HttpMethod("PATCH"), Api + "Items(" + await IdOf(folder) + ")",
                "{\"Name\":\"" + name + "\",\"Parent\":{\"Id\":\"" + await IdOf("/Archive") + "\"}}");

            Assert.Equal(newName, (string)renamed["Name"]);
            // The renamed file keeps its contents.
            Assert.Equal("draft", System.IO.File.ReadAllText(Disk("/Shared Documents/" + newName)));
            await Json(moved);
            Assert.True(Directory.Exists(Disk("/Archive/" + name)));
            Assert.False(Directory.Exists(Disk(folder)));
        }

        [Fact]
        public async Task Delete_sends_the_file_to_the_recycle_bin()
        {
            string file = "/Shared Documents/" + Unique("old") + ".txt";
            PutFile(file, "old");

            var response = await Send(HttpMethod.Delete, Api + "Items(" + await IdOf(file) + ")");

            // The response body is passed as the failure message, so a failed delete shows why.
            Assert.True(response.IsSuccessStatusCode, await response.Content.ReadAsStringAsync());
            Assert.False(System.IO.File.Exists(Disk(file)));
            Assert.Contains(Directory.GetFiles(Path.Combine(SiteFolder, "_standin", "recycle"), "*", SearchOption.AllDirectories), f => f.EndsWith(Path.GetFileName(file)));
        }

        [Fact]
        public async Task Download_answers_the_file_and_a_range_of_it()
        {
            string file = "/Shared Documents/" + Unique("data") + ".txt";
            PutFile(file, "0123456789");
            string id = await IdOf(file);

            var whole = await Send(HttpMethod.Get, Api + "Items(" + id + ")/Download");
            // Byte ranges are inclusive, so bytes=2-6 of "0123456789" covers the five characters
            // "23456".
            var part = await Send(HttpMethod.Get, Api + "Items(" + id + ")/Download", range: "bytes=2-6");

            Assert.Equal("0123456789", await whole.Content.ReadAsStringAsync());
            // The whole file is answered as an attachment.
            Assert.Equal("attachment", whole.Content.Headers.ContentDisposition.DispositionType);
            Assert.Equal("23456", await part.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Download_of_a_folder_is_refused_as_not_found()
        {
            // A folder cannot be downloaded.
            var response = await Send(HttpMethod.Get, Api + "Items(" + await IdOf("/Archive") + ")/Download");

            // The site answers a refusal (403) as 404, so a client cannot tell a denied item from a missing one.
            Assert.Equal(HttpStatusCode.NotFound, response.StatusCode);
        }

        [Fact]
        public async Task Check_out_locks_the_file_for_the_user_and_check_in_and_discard_release_it()
        {
            string file = "/Shared Documents/" + Unique("contract") + ".txt";
            PutFile(file, "v1");
            string other = "/Shared Documents/" + Unique("memo") + ".txt";
            PutFile(other, "m");
            string id = await IdOf(file);

            // The check-out reply already shows the user holding the lock.
            var checkedOut = await Json(await Send(HttpMethod.Post, Api + "Items(" + id + ")/CheckOut"));
            var lockedBy = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/LockedBy"));
            // Check-in takes an optional message and releases the lock, which the item read
            // afterwards confirms.
            await Json(await Send(HttpMethod.Post, Api + "Items(" + id + ")/CheckIn?message=signed"));
            var afterCheckIn = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")"));
            string otherId = await IdOf(other);
            await Json(await Send(HttpMethod.Post, Api + "Items(" + otherId + ")/CheckOut"));
            // A second file is checked out and then discarded, which must also leave LockedBy
            // empty.
            var discarded = await Json(await Send(HttpMethod.Post, Api + "Items(" + otherId + ")/DiscardCheckOut"));

            Assert.Equal("alice@example.com", (string)checkedOut["LockedBy"]["Email"]);
            Assert.Equal("alice@example.com", (string)lockedBy["Email"]);
            Assert.Null(afterCheckIn["LockedBy"]);
            Assert.Null(discarded["LockedBy"]);
        }

        [Fact]
        public async Task Check_in_of_a_file_not_checked_out_fails()
        {
            string file = "/Shared Documents/" + Unique("free") + ".txt";
            PutFile(file, "x");

            var response = await Send(HttpMethod.Post, Api + "Items(" + await IdOf(file) + ")/CheckIn");

            // Checking in a file that is not checked out surfaces as a 500 whose body says "not
            // checked out".
            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
            Assert.Contains("not checked out", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Search_finds_files_by_name_and_content_under_the_folder()
        {
            string folder = "/Shared Documents/" + Unique("Search");
            Directory.CreateDirectory(Disk(folder));
            // Only this file contains "zebra", and only in its contents, so a hit shows content
            // search and not just a name match.
            PutFile(folder + "/quarterly.txt", "the zebra budget");
            PutFile(folder + "/other.txt", "nothing here");

            var results = await Json(await Send(HttpMethod.Get, Api + "Items(" + await IdOf(folder) + ")/Search?query=zebra"));

            Assert.Equal("quarterly.txt", (string)results["Results"].Single()["FileName"]);
            // PartialResults false means the search covered the whole folder.
            Assert.False((bool)results["PartialResults"]);
        }
    }
}
