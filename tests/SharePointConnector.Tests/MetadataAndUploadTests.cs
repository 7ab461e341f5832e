using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static SharePointConnector.Tests.SharePointRig;

namespace SharePointConnector.Tests
{
    /// <summary>The metadata jobs (list-item fields and managed-metadata terms), direct-link shares and the threaded upload.</summary>
    [Collection("site")]
    public class MetadataAndUploadTests
    {
        private const string Api = "http://localhost/sp/v3/";

        private static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("n").Substring(0, 6);

        [Fact]
        public async Task Bulk_create_sets_a_column_and_a_term_on_the_file()
        {
            string file = "/Shared Documents/" + Unique("tagged") + ".txt";
            PutFile(file, "t");
            string id = await IdOf(file);

            var response = await Send(HttpMethod.Post, Api + "Items(" + id + ")/Metadata/BulkCreate",
                "[{\"Name\":\"Reviewer\",\"Value\":\"Bob\"},{\"Name\":\"Topic\",\"Value\":\"Finance\"}]");

            await Json(response);
            var state = JObject.Parse(System.IO.File.ReadAllText(Path.Combine(SiteFolder, "_standin", "state.json")));
            var fields = state["items"][file]["fields"];
            Assert.Equal("Bob", (string)fields["Reviewer"]);
            Assert.Equal(FinanceTerm, (string)fields["Topic"]["termGuid"]);
        }

        [Fact]
        public async Task Bulk_create_refuses_a_term_outside_the_term_set()
        {
            string file = "/Shared Documents/" + Unique("wrong") + ".txt";
            PutFile(file, "t");

            var response = await Send(HttpMethod.Post, Api + "Items(" + await IdOf(file) + ")/Metadata/BulkCreate", "[{\"Name\":\"Topic\",\"Value\":\"Gardening\"}]");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task Column_values_content_types_and_folder_properties_describe_the_library()
        {
            string id = await IdOf("/Shared Documents");

            var choices = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/Metadata/ColumnValues?propertyName=Department"));
            var terms = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/Metadata/ColumnValues?propertyName=Topic"));
            var types = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/Metadata/ContentTypes"));
            var required = await Json(await Send(HttpMethod.Get, Api + "Items(" + id + ")/Metadata/FolderProperties?contentTypeName=Document&mandatoryFieldsOnly=true"));

            Assert.Equal(new[] { "Sales", "Legal" }, choices["value"].Select(v => (string)v["Value"]));
            Assert.Equal(new[] { "Finance", "Travel" }, terms["value"].Select(v => (string)v["Value"]));
            Assert.Equal(new[] { "Document", "Folder" }, types["value"].Select(v => (string)v["Value"]));
            Assert.Equal(new[] { "Reviewer" }, required["value"].Where(v => v["Name"] != null).Select(v => (string)v["Name"]).Where(n => n != "Name"));
        }

        [Fact]
        public async Task A_direct_share_answers_the_sharepoint_link_of_the_file()
        {
            string file = "/Shared Documents/" + Unique("shared") + ".txt";
            PutFile(file, "s");

            var share = await Json(await Send(HttpMethod.Post, Api + "Shares?direct=true", "{\"Items\":[{\"Id\":\"" + await IdOf(file) + "\"}]}"));

            Assert.Equal(SiteUrl + Uri.EscapeUriString(file), (string)share["Uri"]);
        }

        [Fact]
        public async Task A_direct_share_of_two_items_is_refused()
        {
            string id = await IdOf("/Archive");

            var response = await Send(HttpMethod.Post, Api + "Shares?direct=true", "{\"Items\":[{\"Id\":\"" + id + "\"},{\"Id\":\"" + id + "\"}]}");

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task Threaded_upload_writes_the_chunks_and_finish_saves_the_file_into_the_folder()
        {
            string parent = await IdOf("/Shared Documents");
            string name = Unique("upload") + ".bin";
            string upload = "rx" + Guid.NewGuid().ToString("n").Substring(0, 10);
            byte[] first = Encoding.ASCII.GetBytes("hello "), second = Encoding.ASCII.GetBytes("world");
            string query = "?parentid=" + parent + "&uploadid=" + upload + "&filename=" + name;

            await Json(await Send(HttpMethod.Post, Api + "ThreadedFile" + query + "&index=0&byteOffset=0&hash=" + Md5(first), bytes: first));
            await Json(await Send(HttpMethod.Post, Api + "ThreadedFile" + query + "&index=1&byteOffset=6&hash=" + Md5(second), bytes: second));
            var finish = await Json(await Send(HttpMethod.Post, Api + "ThreadedFileFinish" + query + "&filehash=" + Md5(Encoding.ASCII.GetBytes("hello world"))));

            Assert.Equal("hello world", System.IO.File.ReadAllText(Disk("/Shared Documents/" + name)));
            Assert.Contains(name, finish.ToString());
        }

        [Fact]
        public async Task Threaded_upload_refuses_a_chunk_whose_hash_does_not_match()
        {
            string parent = await IdOf("/Shared Documents");
            string query = "?parentid=" + parent + "&uploadid=rx" + Guid.NewGuid().ToString("n").Substring(0, 10) + "&filename=x.bin&byteOffset=0&hash=00";

            var response = await Send(HttpMethod.Post, Api + "ThreadedFile" + query, bytes: new byte[] { 1, 2, 3 });

            Assert.Equal(HttpStatusCode.InternalServerError, response.StatusCode);
        }

        private static string Md5(byte[] data)
        {
            using (var md5 = MD5.Create())
            {
                return BitConverter.ToString(md5.ComputeHash(data)).Replace("-", string.Empty).ToLowerInvariant();
            }
        }
    }
}
