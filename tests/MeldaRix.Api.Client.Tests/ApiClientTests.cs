using System.Net;
using System.Text;
using MeldaRix.Api.Client.Exceptions;
using MeldaRix.Api.Client.Enums;
using MeldaRix.Api.Client.Extensions;
using MeldaRix.Api.Client.Models;
using MeldaRix.Api.Client.Transfers;
using MeldaRix.Security.ZoneAuthentication;
using MeldaRix.Security.ZoneAuthentication.UrlSigning;
using File = MeldaRix.Api.Client.Models.File;

namespace MeldaRix.Api.Client.Tests
{
    public class ApiClientTests : IClassFixture<StandInFixture>
    {
        private readonly StandInFixture _standIn;

        public ApiClientTests(StandInFixture standIn)
        {
            _standIn = standIn;
        }

        [Fact]
        public async Task CreatedFolderIsReadBackAndListed()
        {
            var client = _standIn.Client();
            Uri top = client.Items.GetAlias(ItemAlias.Top);

            Folder created = await client.Items.CreateFolder(top, new Folder { Name = "Reports" }).ExecuteAsync();
            // Reads back through the url the create call returned, not through an alias.
            Item read = await client.Items.Get(created.url).ExecuteAsync();
            ODataFeed<Item> children = await client.Items.GetChildren(top).ExecuteAsync();

            Assert.IsType<Folder>(read);
            Assert.Equal("Reports", read.Name);
            // Checks for membership rather than a count, because other tests add children under
            // the same top folder.
            Assert.Contains(children.Feed, i => i.Id == created.Id);
        }

        [Fact]
        public async Task UploadedFileGetsTheVirusStatusTheScannerSets()
        {
            var client = _standIn.Client();
            byte[] content = Encoding.UTF8.GetBytes("EICAR-like test content");
            UploadResponse uploaded = await client.GetFileUploader(
                new UploadSpecificationRequest { FileName = "scan.txt", FileSize = content.Length, Parent = client.Items.GetAlias(ItemAlias.Top), Tool = "test" },
                new MemoryStream(content)).UploadAsync();

            // The test plays the scanner's part, setting the status through an ordinary file
            // update before reading the file back by its id alias.
            await client.Items.UpdateFile(uploaded[0].Id, new File { VirusStatus = FileVirusStatus.Infected }).ExecuteAsync();
            var file = (File)await client.Items.Get(client.Items.GetAlias(uploaded[0].Id)).ExecuteAsync();
            using var download = await client.Items.Download(file.url).ExecuteAsync();

            Assert.Equal(FileVirusStatus.Infected, file.VirusStatus);
            // The bytes downloaded must equal the bytes uploaded even though the file is marked
            // infected.
            Assert.Equal(content, ReadAll(download));
        }

        [Fact]
        public async Task PropertiesTheModelLacksAreReadThroughTryGetProperty()
        {
            var seeded = new MeldaRix.Api.Models.Folder { Id = "fowopi", Name = "Office" };
            // Properties lives only in ExtensionData as a JSON object, so the client model can
            // reach it only through TryGetProperty.
            seeded.ExtensionData["Properties"] = new Newtonsoft.Json.Linq.JObject { ["WopiEndpoint"] = "https://sc.example.test/WopiServer" };
            _standIn.Store.Items[seeded.Id] = new CloudApiStandIn.StoredItem { Item = seeded, ParentId = CloudApiStandIn.Store.RootId };
            var client = _standIn.Client();

            ODataFeed<Item> children = await client.Items.GetChildren(client.Items.GetAlias(ItemAlias.Top)).ExecuteAsync();
            Item child = children.Feed.Single(i => i.Id == "fowopi");

            Assert.True(child.TryGetProperty("Properties", out Dictionary<string, string> properties));
            Assert.Equal("https://sc.example.test/WopiServer", properties["WopiEndpoint"]);
            // An absent key makes TryGetProperty return false instead of throwing.
            Assert.False(child.TryGetProperty("Missing", out Dictionary<string, string> _));
        }

        [Fact]
        public async Task RedirectionAnswerIsFollowedOrRefusedAsTheChangeDomainHandlerDecides()
        {
            var following = _standIn.Client();
            // The executor answers Items(moved) with a Redirection to the top folder and passes
            // every other request to the default executor.
            following.RegisterRequestExecutor(new MovedItemExecutor(following.Items.GetAlias(ItemAlias.Top)));
            following.AddChangeDomainHandler((request, redirection) => EventHandlerResponse.Ignore);
            // The first handler answers Ignore and the second answers Redirect; the test expects
            // the redirection to be followed, so an Ignore must leave the decision to a later
            // handler.
            following.AddChangeDomainHandler((request, redirection) => EventHandlerResponse.Redirect(redirection));
            var refusing = _standIn.Client();
            refusing.RegisterRequestExecutor(new MovedItemExecutor(refusing.Items.GetAlias(ItemAlias.Top)));
            // With Throw as the only answer, the call must fail with an ODataException carrying
            // Forbidden.
            refusing.AddChangeDomainHandler((request, redirection) => EventHandlerResponse.Throw);

            Item followed = await following.Items.Get(following.Items.GetAlias("moved")).ExecuteAsync();
            var refused = await Assert.ThrowsAsync<ODataException>(() => refusing.Items.Get(refusing.Items.GetAlias("moved")).ExecuteAsync());

            // The redirection points at the top alias, so following it lands on the root item.
            Assert.Equal(CloudApiStandIn.Store.RootId, followed.Id);
            Assert.Equal(HttpStatusCode.Forbidden, refused.Code);
        }

        /// <summary>Answers Items(moved) with a Redirection to <c>target</c>; sends everything else on.</summary>
        private sealed class MovedItemExecutor(Uri target) : Requests.Executors.IRequestExecutor
        {
            /// <summary>
            /// Carries every request that is not for the moved item to the real server.
            /// </summary>
            private readonly Requests.Executors.DefaultRequestExecutor _inner = new();

            /// <summary>
            /// The synchronous path blocks on the asynchronous one, so both route requests the same
            /// way.
            /// </summary>
            public HttpResponseMessage Send(HttpClient client, HttpRequestMessage request, HttpCompletionOption option, CancellationToken token) =>
                SendAsync(client, request, option, token).GetAwaiter().GetResult();

            /// <summary>
            /// Matches on the end of the path only, so any Items(moved) request gets the canned
            /// Redirection JSON with target as its Uri; RequestMessage is filled in as on a real
            /// response.
            /// </summary>
            public Task<HttpResponseMessage> SendAsync(HttpClient client, HttpRequestMessage request, HttpCompletionOption option, CancellationToken token) =>
                request.RequestUri!.AbsolutePath.EndsWith("Items(moved)")
                    ? Task.FromResult(new HttpResponseMessage(HttpStatusCode.OK) { RequestMessage = request, Content = new StringContent($"{{\"odata.type\":\"MeldaRix.Api.Models.Redirection\",\"Uri\":\"{target}\"}}") })
                    : _inner.SendAsync(client, request, option, token);
        }

        [Fact]
        public async Task WrongZoneSecretIsRefusedAsODataException()
        {
            var client = _standIn.Client(Convert.ToBase64String(new byte[32]));

            var ex = await Assert.ThrowsAsync<ODataException>(() => client.Items.Get(client.Items.GetAlias(ItemAlias.Top)).ExecuteAsync());

            Assert.Equal(HttpStatusCode.Unauthorized, ex.Code);
            // Besides the Unauthorized code, the message must name the signature as the cause.
            Assert.Contains("signature", ex.Message);
        }

        [Fact]
        public void SignedUrlValidatesAndATamperedOneDoesNot()
        {
            // The signer and the validator share one finder over a repository that holds only the
            // test zone, so both use the same secret.
            var finder = new ZoneSecretFinder(new ZoneSecretRepository(StandInFixture.ZoneId, _standIn.ZoneSecret));
            var signer = new UrlSigner(finder, new Clock());
            // The validator demands that ht, exp, token and zsid are among the signed parameters.
            var validator = new UrlValidator(finder, new Clock(), new UrlValidatorOptions { ParamsRequiredToBeSigned = new[] { "ht", "exp", "token", "zsid" } });

            // Signs the URL for a five-minute lifetime in the test zone.
            Uri signed = signer.Sign(new Uri("https://sc.example.test/download?id=fi123"), StandInFixture.ZoneId, TimeSpan.FromMinutes(5), null, "us1");
            // Changing a query value after signing must make validation fail.
            Uri tampered = new Uri(signed.AbsoluteUri.Replace("id=fi123", "id=fi999"));

            Assert.True(validator.ValidateSignature(signed, StandInFixture.ZoneId));
            Assert.False(validator.ValidateSignature(tampered, StandInFixture.ZoneId));
        }

        /// <summary>
        /// Copies the whole stream into memory so the download can be compared byte for byte.
        /// </summary>
        private static byte[] ReadAll(Stream stream)
        {
            using var ms = new MemoryStream();
            stream.CopyTo(ms);
            return ms.ToArray();
        }
    }
}
