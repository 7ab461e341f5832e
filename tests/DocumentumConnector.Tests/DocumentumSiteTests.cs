/*
 * Sends requests to the connector's Web API routes in memory. Each Send builds a fresh
 * HttpConfiguration with the CORS and method-override handlers and WebApiConfig.Register, sets up
 * the HttpContext and principal, and passes one HttpRequestMessage through an HttpServer. Tests
 * set up folders and files under DocumentumRig.Cabinet on disk, address them by the ids that
 * DocumentumRig.ItemId returns, and then check both the response and the disk. NewName gives each
 * test its own names, so tests never touch each other's items. The Standard upload test goes
 * through HostedSite instead, because it needs one session cookie kept across several calls.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Security.Cryptography;
using System.Text;
using System.Threading.Tasks;
using System.Web.Http;
using DocumentumConnector.Util;
using MeldaRix.Api.Web.Common.MessageHandlers;

namespace DocumentumConnector.Tests
{
    /// <summary>The site's Web API pipeline as Application_Start builds it, served in memory under Mono.</summary>
    public class DocumentumSiteTests
    {
        /// <summary>
        /// The base URL; its "/documentum" prefix matches the virtual path given to the route
        /// collection in Send, so routes are matched under "/documentum/v3/".
        /// </summary>
        private const string Site = "http://localhost/documentum/v3/";

        static DocumentumSiteTests()
        {
            // Reading this property runs DocumentumRig's type initialization before any test sends
            // a request.
            _ = DocumentumRig.DocumentumUrl;
        }

        /// <summary>
        /// One request through the pipeline with HttpContext.Current set, as the ASP.NET host sets it, and the caller
        /// authenticated with Basic credentials, as IIS authenticates it.
        /// </summary>
        private static Task<HttpResponseMessage> Send(HttpMethod method, string url, HttpContent content = null, string password = "secret", string range = null, string rootCookie = null)
        {
            // The slot is cleared first so that a context left by an earlier Send on this thread
            // is not seen while this request is set up.
            System.Runtime.Remoting.Messaging.CallContext.FreeNamedDataSlot("c");
            var uri = new Uri(url);
            // HttpRequest takes the path part and the query without its leading '?', so
            // "…/Children?root=x" becomes the path "…/Children" and the query "root=x".
            var request = new System.Web.HttpRequest("", uri.GetLeftPart(UriPartial.Path), uri.Query.TrimStart('?'));
            // The session cookie the site set on the caller's first request.
            request.Cookies.Add(new System.Web.HttpCookie("DocumentumConnector_AuthId", Guid.NewGuid().ToString("n")));
            if (rootCookie != null)
            {
                // The cookie is split at the first '=' only, so "sfroot<id>=<value>" gives the
                // name "sfroot<id>" and keeps any '=' inside the encoded value.
                request.Cookies.Add(new System.Web.HttpCookie(rootCookie.Substring(0, rootCookie.IndexOf('=')), rootCookie.Substring(rootCookie.IndexOf('=') + 1)));
            }
            var context = new System.Web.HttpContext(request, new System.Web.HttpResponse(new StringWriter()));
            // The same Basic-authenticated identity is set on HttpContext.User and on
            // Thread.CurrentPrincipal, so code that reads either one sees the same caller.
            var principal = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity("DOMAIN\\alice", "Basic"), new string[0]);
            context.User = principal;
            System.Threading.Thread.CurrentPrincipal = principal;
            System.Runtime.Remoting.Messaging.CallContext.LogicalSetData("c", context);
            DocumentumRig.KeepAppSettings();
            // A new configuration is built for every request, so no route or handler state
            // persists between tests; the two handlers are added before Register runs.
            var config = new HttpConfiguration(new HttpRouteCollection("/documentum"));
            config.MessageHandlers.Add(new CorsHandler());
            config.MessageHandlers.Add(new MethodOverrideHandler());
            WebApiConfig.Register(config);
            var message = new HttpRequestMessage(method, url) { Content = content };
            // A request from this machine, as nginx passes it on.
            message.Properties["MS_IsLocal"] = new Lazy<bool>(() => true);
            // The header carries "alice:<password>"; the default "secret" matches the users file
            // written in the credentials test, which passes "wrong" instead.
            message.Headers.Authorization = new AuthenticationHeaderValue("Basic", Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:" + password)));
            if (range != null)
            {
                message.Headers.TryAddWithoutValidation("Range", range);
            }
            // HttpMessageInvoker over HttpServer runs the whole pipeline, handlers included,
            // without opening a socket.
            return new HttpMessageInvoker(new HttpServer(config)).SendAsync(message, System.Threading.CancellationToken.None);
        }

        /// <summary>
        /// Adds six hex digits of a new GUID, e.g. "Folder" becomes something like "Folder3fa91c".
        /// </summary>
        private static string NewName(string prefix) => prefix + Guid.NewGuid().ToString("n").Substring(0, 6);

        /// <summary>
        /// A failed status fails the test with its status and body in the message; a response with
        /// no content gives an empty body.
        /// </summary>
        private static async Task<string> Ok(HttpResponseMessage response)
        {
            var body = response.Content == null ? "" : await response.Content.ReadAsStringAsync();
            Assert.True(response.IsSuccessStatusCode, response.StatusCode + " " + body);
            return body;
        }

        [Fact]
        public async Task Capabilities_are_answered()
        {
            var body = await Ok(await Send(HttpMethod.Get, Site + "Capabilities"));

            Assert.Contains("\"Browse\"", body);
            Assert.Contains("\"Upload\"", body);
        }

        [Fact]
        public async Task Children_of_a_cabinet_list_its_folders_and_documents()
        {
            var folder = NewName("Folder");
            Directory.CreateDirectory(Path.Combine(DocumentumRig.Cabinet, folder));
            File.WriteAllText(Path.Combine(DocumentumRig.Cabinet, folder + ".txt"), "x");

            var body = await Ok(await Send(HttpMethod.Get, Site + $"Items({DocumentumRig.ItemId("Cabinet", "Alice")})/Children"));

            Assert.Contains("\"" + folder + "\"", body);
            Assert.Contains("\"" + folder + ".txt\"", body);
        }

        [Fact]
        public async Task Repositories_are_the_children_of_the_services_root()
        {
            // The services root's id comes from the id of the Documentum URL itself, and its
            // children are the repositories.
            var rootId = DocumentumUtility.GetIdFromName(DocumentumRig.DocumentumUrl);

            var body = await Ok(await Send(HttpMethod.Get, Site + $"Items({rootId})/Children"));

            Assert.Contains("\"repo1\"", body);
        }

        [Fact]
        public async Task Parent_of_a_top_folder_is_its_cabinet()
        {
            var folder = NewName("Child");
            Directory.CreateDirectory(Path.Combine(DocumentumRig.Cabinet, folder, "inner"));

            var top = await Ok(await Send(HttpMethod.Get, Site + $"Items({DocumentumRig.ItemId("Folder", "Alice/" + folder)})/Parent"));
            var inner = await Ok(await Send(HttpMethod.Get, Site + $"Items({DocumentumRig.ItemId("Folder", "Alice/" + folder + "/inner")})/Parent"));

            // A folder directly in the cabinet reports the cabinet "Alice" as its parent, and a
            // nested folder reports its enclosing folder.
            Assert.Contains("\"Name\":\"Alice\"", top);
            Assert.Contains("\"Name\":\"" + folder + "\"", inner);
        }

        [Fact]
        public async Task Create_folder_makes_the_folder_in_the_cabinet()
        {
            var name = NewName("New");

            await Ok(await Send(HttpMethod.Post, Site + $"Items({DocumentumRig.ItemId("Cabinet", "Alice")})/Folder",
                new StringContent("{\"Name\":\"" + name + "\"}", Encoding.UTF8, "application/json")));

            Assert.True(Directory.Exists(Path.Combine(DocumentumRig.Cabinet, name)));
        }

        [Fact]
        public async Task Create_folder_refuses_a_name_already_in_the_parent()
        {
            var name = NewName("Twice");
            Directory.CreateDirectory(Path.Combine(DocumentumRig.Cabinet, name));

            var response = await Send(HttpMethod.Post, Site + $"Items({DocumentumRig.ItemId("Cabinet", "Alice")})/Folder",
                new StringContent("{\"Name\":\"" + name + "\"}", Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.Conflict, response.StatusCode);
        }

        [Fact]
        public async Task A_folder_read_through_its_type_cast_is_answered_by_the_plain_get()
        {
            var folder = NewName("Cast");
            Directory.CreateDirectory(Path.Combine(DocumentumRig.Cabinet, folder));

            var body = await Ok(await Send(HttpMethod.Get, Site + $"Items/Folder({DocumentumRig.ItemId("Folder", "Alice/" + folder)})"));

            Assert.Contains("\"Name\":\"" + folder + "\"", body);
        }

        [Fact]
        public async Task Delete_removes_a_document_and_a_non_empty_folder()
        {
            var doc = NewName("Gone") + ".txt";
            File.WriteAllText(Path.Combine(DocumentumRig.Cabinet, doc), "bye");
            var folder = NewName("Full");
            Directory.CreateDirectory(Path.Combine(DocumentumRig.Cabinet, folder));
            File.WriteAllText(Path.Combine(DocumentumRig.Cabinet, folder, "inner.txt"), "in");

            await Ok(await Send(HttpMethod.Delete, Site + $"Items({DocumentumRig.ItemId("Document", "Alice/" + doc)})"));
            await Ok(await Send(HttpMethod.Delete, Site + $"Items({DocumentumRig.ItemId("Folder", "Alice/" + folder)})"));

            Assert.False(File.Exists(Path.Combine(DocumentumRig.Cabinet, doc)));
            Assert.False(Directory.Exists(Path.Combine(DocumentumRig.Cabinet, folder)));
        }

        [Fact]
        public async Task Download_streams_the_document_content()
        {
            var doc = NewName("Read") + ".txt";
            File.WriteAllText(Path.Combine(DocumentumRig.Cabinet, doc), "report body");

            var response = await Send(HttpMethod.Get, Site + $"Items({DocumentumRig.ItemId("Document", "Alice/" + doc)})/Download");

            Assert.Equal("report body", await Ok(response));
            Assert.Equal(doc, response.Content.Headers.ContentDisposition.FileName);
        }

        [Fact]
        public async Task Download_of_a_range_sends_only_those_bytes_as_partial_content()
        {
            var doc = NewName("Part") + ".txt";
            File.WriteAllText(Path.Combine(DocumentumRig.Cabinet, doc), "report body");

            // The range is inclusive and starts at zero: bytes 2 to 5 of "report body" are 'p',
            // 'o', 'r', 't', so the body must be "port" with status 206.
            var response = await Send(HttpMethod.Get, Site + $"Items({DocumentumRig.ItemId("Document", "Alice/" + doc)})/Download", range: "bytes=2-5");

            Assert.Equal(HttpStatusCode.PartialContent, response.StatusCode);
            Assert.Equal("port", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Threaded_upload_runs_from_the_specification_to_the_folder()
        {
            var folder = NewName("Up");
            Directory.CreateDirectory(Path.Combine(DocumentumRig.Cabinet, folder));
            var parentId = DocumentumRig.ItemId("Folder", "Alice/" + folder);
            var data = Encoding.UTF8.GetBytes("uploaded in one chunk");
            string hash;
            using (var md5 = MD5.Create())
            {
                // The hash is lowercase hex without dashes: BitConverter gives "AB-CD-…", which
                // becomes "abcd…", and it is sent with the chunk.
                hash = BitConverter.ToString(md5.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
            }

            var spec = Newtonsoft.Json.Linq.JObject.Parse(await Ok(await Send(HttpMethod.Post,
                Site + $"Items({parentId})/Upload?method=Threaded&fileName=chunked.txt&fileSize={data.Length}&threadCount=1")));
            // The specification's URIs name this site's v3 routes (https, as a client reaches it); the test sends them in memory.
            var chunk = (string)spec["ChunkUri"];
            var finish = (string)spec["FinishUri"];
            // The absolute ChunkUri is cut after "/v3/" and put back onto Site; the test adds its
            // own parameters with '&', so it relies on ChunkUri already having a query. With
            // threadCount=1 the whole file is one chunk at offset 0, index 0.
            await Ok(await Send(HttpMethod.Post, Site + chunk.Substring(chunk.IndexOf("/v3/") + 4) + $"&hash={hash}&byteOffset=0&index=0", new ByteArrayContent(data)));
            var done = await Ok(await Send(HttpMethod.Post, Site + finish.Substring(finish.IndexOf("/v3/") + 4), new StringContent("")));

            Assert.Contains("chunked.txt", done);
            Assert.Equal("uploaded in one chunk", File.ReadAllText(Path.Combine(DocumentumRig.Cabinet, folder, "chunked.txt")));
        }

        [Fact]
        public async Task A_root_in_the_query_wins_over_an_older_root_cookie()
        {
            var id = DocumentumRig.ItemId("Cabinet", "Alice");
            // Both references differ only in SymbolicLinkId, so the cookie written back shows
            // which of the two roots the site kept.
            var root = new MeldaRix.Api.Models.RemoteReference { ZoneId = "z1", UserId = "u123", ChildItemId = id, SymbolicLinkId = "fotop" }.Encode(true);
            var older = new MeldaRix.Api.Models.RemoteReference { ZoneId = "z1", UserId = "u123", ChildItemId = id, SymbolicLinkId = "fo-gone" }.Encode(true);

            await Ok(await Send(HttpMethod.Get, Site + $"Items({id})/Children?root={root}", rootCookie: "sfroot" + id + "=" + older));

            // The root cookie written back holds the root the request named.
            Assert.Contains("sfroot" + id + "=" + root + ";", System.Web.HttpContext.Current.Response.Headers["Set-Cookie"]);
        }

        [Fact]
        public async Task Favorites_take_folders_only()
        {
            var doc = NewName("Fav") + ".txt";
            File.WriteAllText(Path.Combine(DocumentumRig.Cabinet, doc), "x");
            // The favorite names a document's id in StreamID, which the site must refuse with 400.
            var favorite = "{\"Item\":{\"StreamID\":\"" + DocumentumRig.ItemId("Document", "Alice/" + doc) + "\"}}";

            var response = await Send(HttpMethod.Post, Site + "Users(u123)/Favorites", new StringContent(favorite, Encoding.UTF8, "application/json"));

            Assert.Equal(HttpStatusCode.BadRequest, response.StatusCode);
            Assert.Contains("Only folders", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public void Standard_upload_puts_the_posted_file_into_the_folder()
        {
            var folder = NewName("Form");
            Directory.CreateDirectory(Path.Combine(DocumentumRig.Cabinet, folder));
            var parentId = DocumentumRig.ItemId("Folder", "Alice/" + folder);
            var basic = "Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("alice:secret"));
            var cookie = "DocumentumConnector_AuthId=" + Guid.NewGuid().ToString("n");
            // The in-memory Send makes a new session cookie on every call, so this test uses
            // HostedSite, whose Send returns the status in [0] and the body in [1], and passes one
            // cookie to all three calls.
            var site = HostedSite.Instance;
            // The caller's first call to the site keeps its session (and repository credentials) under the cookie.
            var info = site.Send("GET", $"/documentum/v3/Items({parentId})/Info", "", null, null, basic, cookie);
            Assert.True(info[0] == "200", info[0] + " " + info[1]);
            var form = new MultipartFormDataContent("----documentum");
            form.Add(new ByteArrayContent(Encoding.UTF8.GetBytes("posted with the form")), "Filedata", "form.txt");

            var spec = site.Send("POST", $"/documentum/v3/Items({parentId})/Upload", "method=Standard", null, null, basic, cookie);
            Assert.True(spec[0] == "200", spec[0] + " " + spec[1]);
            var chunk = new Uri((string)Newtonsoft.Json.Linq.JObject.Parse(spec[1])["ChunkUri"]);

            // The chunk URI is absolute, so its path and query are passed apart; the form's
            // content type carries the "----documentum" boundary the site needs to parse the
            // parts.
            var upload = site.Send("POST", chunk.AbsolutePath, chunk.Query.TrimStart('?'),
                form.ReadAsByteArrayAsync().Result, form.Headers.ContentType.ToString(), basic, cookie);

            Assert.True(upload[1].Contains("form.txt"), upload[0] + " " + upload[1]);
            Assert.Equal("posted with the form", File.ReadAllText(Path.Combine(DocumentumRig.Cabinet, folder, "form.txt")));
        }

        [Fact]
        public async Task Read_and_write_disabled_refuse_their_actions()
        {
            // The finally block sets both settings back to 1 even if an assert fails, so later
            // tests are never refused. ReadEnabled is turned back on before WriteEnabled is turned
            // off, so that the write is refused for writing alone.
            try
            {
                DocumentumRig.SetAppSetting("ReadEnabled", "0");
                var read = await Send(HttpMethod.Get, Site + $"Items({DocumentumRig.ItemId("Cabinet", "Alice")})/Children");
                DocumentumRig.SetAppSetting("ReadEnabled", "1");
                DocumentumRig.SetAppSetting("WriteEnabled", "0");
                var name = NewName("NotMade");
                var write = await Send(HttpMethod.Post, Site + $"Items({DocumentumRig.ItemId("Cabinet", "Alice")})/Folder",
                    new StringContent("{\"Name\":\"" + name + "\"}", Encoding.UTF8, "application/json"));

                Assert.Equal(HttpStatusCode.Forbidden, read.StatusCode);
                Assert.Equal(HttpStatusCode.Forbidden, write.StatusCode);
                // Besides the 403, the folder must not have been created on disk.
                Assert.False(Directory.Exists(Path.Combine(DocumentumRig.Cabinet, name)));
            }
            finally
            {
                DocumentumRig.SetAppSetting("ReadEnabled", "1");
                DocumentumRig.SetAppSetting("WriteEnabled", "1");
            }
        }

        [Fact]
        public async Task A_path_that_names_nothing_is_refused()
        {
            // A path with no matching item gives 404, and so does a route with no controller.
            var byPath = await Send(HttpMethod.Get, Site + $"Items({DocumentumRig.ItemId("Cabinet", "Alice")})/ByPath?path=no/such/folder");
            var controller = await Send(HttpMethod.Get, Site + "NoSuchThing(x)");

            Assert.Equal(HttpStatusCode.NotFound, byPath.StatusCode);
            Assert.Equal(HttpStatusCode.NotFound, controller.StatusCode);
        }

        [Fact]
        public async Task Wrong_repository_credentials_are_refused()
        {
            // The users file lists alice with the password "secret" while the request sends
            // "wrong"; the file is deleted in finally so other tests run without it.
            File.WriteAllText(Path.Combine(DocumentumRig.Repository, "users.txt"), "alice:secret\n");
            try
            {
                var response = await Send(HttpMethod.Get, Site + $"Items({DocumentumRig.ItemId("Cabinet", "Alice")})/Children", password: "wrong");

                Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
            }
            finally
            {
                File.Delete(Path.Combine(DocumentumRig.Repository, "users.txt"));
            }
        }
    }
}
