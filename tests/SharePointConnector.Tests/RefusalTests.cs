using System.IO;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using static SharePointConnector.Tests.SharePointRig;

namespace SharePointConnector.Tests
{
    /// <summary>Requests the site's filters refuse: no Windows sign-in, read or write switched off, a path outside the white list.</summary>
    [Collection("site")]
    public class RefusalTests
    {
        private const string Api = "http://localhost/sp/v3/";

        [Fact]
        public async Task A_caller_without_a_windows_identity_is_refused()
        {
            var response = await Send(HttpMethod.Get, Api + "Items/ByPath?path=" + System.Uri.EscapeDataString(SiteUrl + "/Archive"), signedIn: false);

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public async Task Reads_are_refused_when_reading_is_switched_off_and_writes_when_writing_is()
        {
            string id = await IdOf("/Archive");
            try
            {
                SetOptions(read: false, write: true);
                var read = await Send(HttpMethod.Get, Api + "Items(" + id + ")/Children");
                SetOptions(read: true, write: false);
                var write = await Send(HttpMethod.Post, Api + "Items(" + id + ")/Folder", "{\"Name\":\"Nope\"}");
                var stillReads = await Send(HttpMethod.Get, Api + "Items(" + id + ")");

                // The site answers its refusals (403) as 404, so a client cannot tell a denied item from a missing one.
                Assert.Equal(HttpStatusCode.NotFound, read.StatusCode);
                Assert.Contains("Resource Not Found OR Invalid Request", await read.Content.ReadAsStringAsync());
                Assert.Equal(HttpStatusCode.NotFound, write.StatusCode);
                Assert.False(Directory.Exists(Disk("/Archive/Nope")));
                Assert.Equal(HttpStatusCode.OK, stillReads.StatusCode);
            }
            finally
            {
                SetOptions(read: true, write: true);
            }
        }

        [Fact]
        public async Task A_path_outside_the_white_list_is_refused()
        {
            string id = await IdOf("/Archive");
            try
            {
                SetOptions(read: true, write: true, whiteList: SiteUrl + "/Shared Documents");
                var byId = await Send(HttpMethod.Get, Api + "Items(" + id + ")");
                var byPath = await Send(HttpMethod.Get, Api + "Items/ByPath?path=" + System.Uri.EscapeDataString(SiteUrl + "/Archive"));

                Assert.Equal(HttpStatusCode.NotFound, byId.StatusCode);
                Assert.Equal(HttpStatusCode.NotFound, byPath.StatusCode);
            }
            finally
            {
                SetOptions(read: true, write: true);
            }
        }
    }
}
