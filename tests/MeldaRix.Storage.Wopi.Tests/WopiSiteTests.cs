/*
 * Runs the WOPI site's Web API routes in memory and checks each operation against what the cloud
 * holds: file info, file contents, container listings, relative and child creation, the ecosystem
 * pointer, the heartbeat and the refusal of a foreign token. Each test mints an access token
 * through WopiRig or gets one from the cloud, then sends its request through Send. Where the
 * result should land in the cloud, the test reads the cloud directly instead of trusting the
 * site's reply. Send builds a new configuration for every request, so no route or handler state
 * carries from one test to the next.
 */
using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using MeldaRix.Api.Web.Common.MessageHandlers;
using MeldaRix.Storage.Wopi.Models.BaseInfo;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Configuration;
using MeldaRix.Storage.Wopi.Server.BusinessLogic.Security;

namespace MeldaRix.Storage.Wopi.Tests
{
    /// <summary>The site's Web API pipeline as Application_Start builds it, served in memory under Mono.</summary>
    public class WopiSiteTests
    {
        static WopiSiteTests()
        {
            // Reads WopiRig.ZoneSecret once and discards the value, so whatever that first read
            // sets up is done before any test builds a token or sends a request.
            _ = WopiRig.ZoneSecret;
        }

        /// <summary>The pipeline with HttpContext.Current set for the request, as the ASP.NET host sets it: on the
        /// request's thread, so code that resumes elsewhere after an await finds none.</summary>
        private static Task<HttpResponseMessage> Send(HttpMethod method, string url, params (string Name, string Value)[] headers)
        {
            var uri = new Uri(url);
            // The query goes in without its leading '?': for '…/files/fi1?access_token=t' the
            // value passed is 'access_token=t'.
            var request = new System.Web.HttpRequest("", uri.GetLeftPart(UriPartial.Path), uri.Query.TrimStart('?'));
            System.Web.HttpContext.Current = new System.Web.HttpContext(request, new System.Web.HttpResponse(new System.IO.StringWriter()));
            WopiRig.KeepAppSettings();
            // The route collection's virtual path is /WopiServer, so only URLs under that path
            // reach the routes.
            var config = new HttpConfiguration(new HttpRouteCollection("/WopiServer"));
            WebApiConfig.Register(config);
            config.MessageHandlers.Add(new CorsHandler());
            // An empty body gives every request, GET included, content whose headers the pipeline
            // can read.
            var message = new HttpRequestMessage(method, url) { Content = new ByteArrayContent(new byte[0]) };
            foreach (var (name, value) in headers)
            {
                message.Headers.Add(name, value);
            }
            // HttpServer runs the whole pipeline and the invoker calls it directly, so no socket
            // is opened.
            return new HttpMessageInvoker(new HttpServer(config)).SendAsync(message, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// FileSizeInBytes is only what the token claims; CheckFileInfo lowers it to show that the
        /// site reports the cloud's size instead. FolderId fotop is the folder the other tests
        /// list.
        /// </summary>
        private static BaseFileInfo FileOf(string id) => new BaseFileInfo
        {
            FileSizeInBytes = "42", MeldaRixSubDomain = "acme", FileId = id, StreamId = id, FileName = "report.docx",
            UserId = "u1", UserName = "User One", FolderId = "fotop", MeldaRixUrl = WopiRig.MeldaRixUrl,
            ZoneId = WopiRig.ZoneId, DateTimeRequestMade = DateTime.UtcNow,
        };

        [Fact]
        public async Task CheckFileInfo_describes_the_file_as_the_cloud_has_it()
        {
            byte[] content = new byte[42];
            string id = WopiRig.SeedFile("report.docx", content);
            var info = FileOf(id);
            // The token claims 1 byte while the cloud holds 42, so a Size of 42 in the reply shows
            // the size came from the cloud.
            info.FileSizeInBytes = "1";
            string token = WopiRig.Token(info);

            var response = await Send(HttpMethod.Get, $"http://localhost/WopiServer/wopi/files/{id}?access_token={token}");

            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + await response.Content.ReadAsStringAsync());
            var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("report.docx", (string)json["BaseFileName"]);
            Assert.Equal(42L, (long)json["Size"]);
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Version is the lowercase hex MD5 of the content: BitConverter gives 'AB-12-…',
                // which becomes 'ab12…' after the dashes are removed and the case is lowered.
                Assert.Equal(BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant(), (string)json["Version"]);
            }
        }

        [Fact]
        public async Task GetFile_streams_the_cloud_content_with_its_version()
        {
            byte[] content = System.Text.Encoding.UTF8.GetBytes("quarterly numbers");
            string id = WopiRig.SeedFile("numbers.docx", content);
            string token = WopiRig.Token(FileOf(id));

            var response = await Send(HttpMethod.Get, $"http://localhost/WopiServer/wopi/files/{id}/contents?access_token={token}");

            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + await response.Content.ReadAsStringAsync());
            Assert.Equal(content, await response.Content.ReadAsByteArrayAsync());
            using (var md5 = System.Security.Cryptography.MD5.Create())
            {
                // Assert.Single also fails if the header is sent more than once.
                Assert.Equal(BitConverter.ToString(md5.ComputeHash(content)).Replace("-", "").ToLowerInvariant(), Assert.Single(response.Headers.GetValues("X-WOPI-ItemVersion")));
            }
        }

        [Fact]
        public async Task Container_children_list_the_files_the_cloud_holds_in_the_folder()
        {
            string id = WopiRig.SeedFile("minutes.docx", new byte[3]);
            // This request uses a container token rather than a file token. The fotop listing
            // contains minutes.docx only if SeedFile puts its files in that folder.
            string token = WopiRig.Token(new BaseContainerInfo
            {
                FolderName = "root", OwnerId = "u1", ZoneId = WopiRig.ZoneId, MeldaRixUrl = WopiRig.MeldaRixUrl,
                MeldaRixSubDomain = "acme", DateTimeRequestMade = DateTime.UtcNow,
            });

            var response = await Send(HttpMethod.Get, $"http://localhost/WopiServer/wopi/containers/fotop/children?access_token={token}");

            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + await response.Content.ReadAsStringAsync());
            var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Contains(json["ChildFiles"], f => (string)f["Name"] == "minutes.docx");
        }

        [Fact]
        public async Task PutRelative_with_a_suggested_or_a_relative_target_makes_the_new_file_in_the_cloud()
        {
            string id = WopiRig.SeedFile("draft.docx", new byte[2]);
            string token = WopiRig.Token(FileOf(id));
            foreach (string target in new[] { "X-WOPI-SuggestedTarget", "X-WOPI-RelativeTarget" })
            {
                // A fresh name on each pass keeps the second pass from matching the file the first
                // pass made.
                string name = Guid.NewGuid().ToString("n") + ".docx";

                var response = await Send(HttpMethod.Post, $"http://localhost/WopiServer/wopi/files/{id}?access_token={token}", ("X-WOPI-Override", "PUT_RELATIVE"), (target, name));

                Assert.True(response.StatusCode == HttpStatusCode.OK, target + ": " + response.StatusCode + " " + await response.Content.ReadAsStringAsync());
                // Asks the cloud itself, so the assertion holds only if the file really exists
                // under fotop.
                Assert.Contains(WopiRig.Cloud("GET", "/sf/v3/Items(fotop)/Children", null)["value"], i => (string)i["Name"] == name);
            }
        }

        [Fact]
        public async Task Child_file_and_container_are_made_in_the_root_folder_with_the_token_the_cloud_gives_and_the_new_folder_listed_with_its_own_link()
        {
            // This test uses a token the cloud issued for fotop instead of one built by
            // WopiRig.Token.
            string token = WopiRig.TokenFromCloud("fotop");
            foreach (string operation in new[] { "CREATE_CHILD_FILE", "CREATE_CHILD_CONTAINER" })
            {
                string name = Guid.NewGuid().ToString("n");

                var response = await Send(HttpMethod.Post, $"http://localhost/WopiServer/wopi/containers/fotop?access_token={token}", ("X-WOPI-Override", operation), ("X-WOPI-SuggestedTarget", name));

                Assert.True(response.StatusCode == HttpStatusCode.OK, operation + ": " + response.StatusCode + " " + await response.Content.ReadAsStringAsync());
                Assert.Contains(WopiRig.Cloud("GET", "/sf/v3/Items(fotop)/Children", null)["value"], i => (string)i["Name"] == name);
                if (operation == "CREATE_CHILD_CONTAINER")
                {
                    var pointer = new Uri((string)Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync())["ContainerPointer"]["Url"]);
                    // The pointer URL carries the new folder's id as its last path segment and its
                    // own token in the query, which keeps its '?'. For
                    // '…/containers/fo9?access_token=t' the request goes to
                    // '…/containers/fo9/children?access_token=t', so it succeeds only if that link
                    // works on its own.
                    var children = await Send(HttpMethod.Get, $"http://localhost/WopiServer/wopi/containers/{pointer.Segments[pointer.Segments.Length - 1]}/children{pointer.Query}");
                    Assert.True(children.StatusCode == HttpStatusCode.OK, "children of the new folder: " + children.StatusCode + " " + await children.Content.ReadAsStringAsync());
                }
            }
        }

        [Fact]
        public async Task Ecosystem_points_at_the_root_container()
        {
            string token = WopiRig.Token(new BaseEcoSystemInfo
            {
                OwnerId = "u1", ZoneId = WopiRig.ZoneId, MeldaRixUrl = WopiRig.MeldaRixUrl, DateTimeRequestMade = DateTime.UtcNow,
            });

            var response = await Send(HttpMethod.Get, $"http://localhost/WopiServer/wopi/ecosystem/root_container_pointer?access_token={token}");

            Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + await response.Content.ReadAsStringAsync());
            var json = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            // Only the path tail is compared, so the check does not depend on the host the URL
            // begins with.
            Assert.EndsWith("/sf/v3/Items(fotop)", (string)json["ContainerPointer"]["Url"]);
        }

        [Fact]
        public async Task Heartbeat_answers_OK_when_the_site_at_localhost_refuses_the_unsigned_request()
        {
            // The site as the heartbeat reaches it, at http://localhost/WopiServer (port 80), answering with its own status and reason.
            var site = new HttpListener();
            // The heartbeat calls back to this prefix. The listener takes that one call, replays
            // it through Send and copies the status and reason back, so the heartbeat sees the
            // pipeline's own answer to an unsigned request.
            site.Prefixes.Add("http://localhost:80/WopiServer/");
            site.Start();
            try
            {
                var served = Task.Run(async () =>
                {
                    var context = await site.GetContextAsync();
                    // Send runs on this thread as well, so it sets HttpContext.Current here for
                    // the replayed request.
                    var answer = await Send(HttpMethod.Get, context.Request.Url.AbsoluteUri);
                    context.Response.StatusCode = (int)answer.StatusCode;
                    context.Response.StatusDescription = answer.ReasonPhrase;
                    context.Response.Close();
                });

                var response = await Send(HttpMethod.Get, "http://localhost/WopiServer/wopi/heartbeat.aspx");

                Assert.True(response.StatusCode == HttpStatusCode.OK, response.StatusCode + " " + await response.Content.ReadAsStringAsync());
                // The body is a JSON string, so the quotes are part of the expected text.
                Assert.Equal("\"**OK**\"", await response.Content.ReadAsStringAsync());
                // Awaiting the served task brings out any failure in the callback after the main
                // assertions have passed.
                await served;
            }
            finally
            {
                // Closing the listener in finally frees port 80 even when an assertion fails.
                site.Close();
            }
        }

        [Fact]
        public async Task A_token_made_with_another_zone_secret_is_refused()
        {
            // A random file id with nothing seeded for it; the test requires 401 for this request.
            string id = "fi" + Guid.NewGuid().ToString("n").Substring(0, 12);
            // A random 16-byte secret in base64. A token built with it was not made with the zone
            // secret the site uses.
            string otherSecret = Convert.ToBase64String(Guid.NewGuid().ToByteArray());
            string token = new AccessTokenGenerator(new Config(), new AccessTokenCrypter(otherSecret)).GenerateFullToken(FileOf(id));

            var response = await Send(HttpMethod.Get, $"http://localhost/WopiServer/wopi/files/{id}?access_token={token}");

            Assert.True(response.StatusCode == HttpStatusCode.Unauthorized, response.StatusCode + " " + await response.Content.ReadAsStringAsync());
        }
    }
}
