using System;
using System.Net;
using System.Net.Http;
using System.Threading.Tasks;
using System.Web.Http;
using MeldaRix.Api.Models;
using MeldaRix.Api.Web.Common.MessageHandlers;
using MeldaRix.Libraries.StorageCenter;
using StorageCenter.Api.Proxy.Server;

namespace StorageCenter.Api.Proxy.Server.Tests
{
    /// <summary>The site's Web API pipeline as Application_Start builds it, served in memory under Mono.</summary>
    public class ProxySiteTests
    {
        // The zone's settings are read once per process, so they are in place before any test runs.
        static ProxySiteTests()
        {
            _ = ProxyRig.MetaKey;
        }

        /// <summary>The pipeline with HttpContext.Current set for the request, as the ASP.NET host sets it.</summary>
        private static Task<HttpResponseMessage> Send(HttpMethod method, string url, string session = null, string json = null)
        {
            System.Runtime.Remoting.Messaging.CallContext.FreeNamedDataSlot("c");
            var uri = new Uri(url);
            var request = new System.Web.HttpRequest("", uri.GetLeftPart(UriPartial.Path), uri.Query.TrimStart('?'));
            if (session != null)
            {
                request.Cookies.Add(new System.Web.HttpCookie(SetSessionCookieAttribute.AuthIdCookieName, session));
            }
            else
            {
                System.Threading.Thread.CurrentPrincipal = new System.Security.Principal.GenericPrincipal(new System.Security.Principal.GenericIdentity(""), new string[0]);
            }
            var context = new System.Web.HttpContext(request, new System.Web.HttpResponse(new System.IO.StringWriter()));
            // Mono keeps HttpContext.Current in the call context under "c"; in the logical one it follows the request
            // across the site's awaits, as the ASP.NET host keeps it for the request.
            System.Runtime.Remoting.Messaging.CallContext.LogicalSetData("c", context);
            ProxyRig.KeepAppSettings();
            var config = new HttpConfiguration(new HttpRouteCollection("/ProxyService"));
            config.MessageHandlers.Add(new CorsHandler());
            config.MessageHandlers.Add(new MethodOverrideHandler());
            WebApiConfig.Register(config);
            var message = new HttpRequestMessage(method, url);
            if (json != null)
            {
                message.Content = new StringContent(json, System.Text.Encoding.UTF8, "application/json");
            }
            return new HttpMessageInvoker(new HttpServer(config)).SendAsync(message, System.Threading.CancellationToken.None);
        }

        [Fact]
        public async Task Capabilities_are_answered_without_sign_in()
        {
            var response = await Send(HttpMethod.Get, "http://localhost/ProxyService/v3/Capabilities");

            Assert.Equal(HttpStatusCode.OK, response.StatusCode);
            Assert.Contains("\"SendAndShare\"", await response.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Encryption_decrypts_tokens_with_the_metadata_key()
        {
            var token = ProxyServiceHelpers.EncryptAES("Plans 2026", ProxyRig.MetaKey, true);
            var session = ProxyRig.SignIn();

            var response = await Send(HttpMethod.Post, "http://localhost/ProxyService/v3/Encryption", session, "[\"" + token + "\"]");

            Assert.True(response.StatusCode == HttpStatusCode.OK, await response.Content.ReadAsStringAsync());
            var map = Newtonsoft.Json.Linq.JObject.Parse(await response.Content.ReadAsStringAsync());
            Assert.Equal("Plans 2026", (string)map[token]);
        }

        [Fact]
        public async Task Items_are_proxied_with_names_encrypted_towards_the_cloud_and_decrypted_back()
        {
            var session = ProxyRig.SignIn();
            var name = "Plans " + Guid.NewGuid().ToString("n").Substring(0, 6);
            var created = await CreateFolder(session, name);
            Assert.True(created.StatusCode == HttpStatusCode.OK, await created.Content.ReadAsStringAsync());

            Assert.DoesNotContain(name, ProxyRig.Cloud("GET", "/sf/v3/Items(fotop)/Children").ToString());
            var url = "http://localhost/ProxyService/v3/Items(fotop)/Children";
            var children = await Send(HttpMethod.Get, url, session);
            Assert.Contains("\"" + name + "\"", await children.Content.ReadAsStringAsync());
        }

        [Fact]
        public async Task Create_folder_refuses_a_name_already_in_the_parent()
        {
            var session = ProxyRig.SignIn();
            var name = "Reports " + Guid.NewGuid().ToString("n").Substring(0, 6);
            Assert.Equal(HttpStatusCode.OK, (await CreateFolder(session, name)).StatusCode);

            var again = await CreateFolder(session, name.ToUpperInvariant());

            Assert.Equal(HttpStatusCode.Conflict, again.StatusCode);
            Assert.Contains("already exists", await again.Content.ReadAsStringAsync());
        }

        private static Task<HttpResponseMessage> CreateFolder(string session, string name)
        {
            var url = "http://localhost/ProxyService/v3/Items(fotop)/Folder";
            return Send(HttpMethod.Post, url, session, "{\"Name\":\"" + name + "\"}");
        }

        [Fact]
        public async Task Encryption_without_a_signed_in_user_is_refused()
        {
            var response = await Send(HttpMethod.Post, "http://localhost/ProxyService/v3/Encryption", null, "[\"abc\"]");

            Assert.Equal(HttpStatusCode.Unauthorized, response.StatusCode);
        }

        [Fact]
        public void Query_values_come_back_whole_when_the_receiver_parses_the_decrypted_query()
        {
            using (var request = new Utility.SfApiRequest<User>("Users", HttpMethod.Get))
            {
                request.AddParam("emailaddress", "jane+docs@example.com");
                request.AddParam("$filter", "Name eq 'R&D=2026'");

                var parsed = MeldaRix.Security.ZoneAuthentication.AuthenticatedQueryString.ParseQueryString(request.Query);

                Assert.Equal("jane+docs@example.com", parsed["emailaddress"]);
                Assert.Equal("Name eq 'R&D=2026'", parsed["$filter"]);
            }
        }

        [Fact]
        public void Names_are_encrypted_towards_the_cloud_and_decrypted_on_the_way_back()
        {
            var key = ProxyRig.MetaKey;
            var folder = new Folder { Name = "Plans 2026", Description = "budget" };

            folder.Accept(new ODataProxyVisitor(true, key), "/ODataObject");
            Assert.NotEqual("Plans 2026", folder.Name);
            Assert.NotEqual("budget", folder.Description);

            folder.Accept(new ODataProxyVisitor(false, key), "/ODataObject");
            Assert.Equal("Plans 2026", folder.Name);
            Assert.Equal("budget", folder.Description);
        }
    }
}
