using System;
using System.Linq;
using System.Net.Http;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using static SharePointConnector.Tests.SharePointRig;

namespace SharePointConnector.Tests
{
    /// <summary>The jobs that reach the MeldaRix cloud (the cloud-API stand-in): capabilities, shares and send.</summary>
    [Collection("site")]
    public class CloudTests
    {
        /// <summary>
        /// The connector's API base; endpoint names are appended to it.
        /// </summary>
        private const string Api = "http://localhost/sp/v3/";

        /// <summary>
        /// Appends the first six hex digits of a new Guid, e.g. "offer" becomes "offer-3fa2c1", so
        /// tests sharing the site's files never collide.
        /// </summary>
        private static string Unique(string name) => name + "-" + Guid.NewGuid().ToString("n").Substring(0, 6);

        [Fact]
        public async Task Capabilities_offer_search_and_no_cloud_features_without_a_control_plane()
        {
            // Capabilities are read without signing in.
            var capabilities = await Json(await Send(HttpMethod.Get, Api + "Capabilities", signedIn: false));

            // The zone's MeldaRix URL is the loopback stand-in, which 002 counts as no control plane.
            var names = capabilities["value"].Select(c => (string)c["Name"]).ToList();
            Assert.Contains("SearchFiles", names);
            Assert.DoesNotContain("Favorites", names);
        }

        [Fact]
        public async Task A_share_is_created_empty_in_the_cloud_for_the_file()
        {
            string name = Unique("offer") + ".txt";
            PutFile("/Shared Documents/" + name, "the offer");

            // A share is requested for one item, identified by the id that IdOf returns for the
            // file's path.
            var share = await Json(await Send(HttpMethod.Post, Api + "Shares", "{\"Items\":[{\"Id\":\"" + await IdOf("/Shared Documents/" + name) + "\"}]}"));

            // The file is copied up afterwards as the caller (impersonating a copy of their Windows token), which Mono
            // cannot give (see README): the share stays as created, titled after the file.
            var stored = CloudApi("/sf/v3/Shares(" + (string)share["Id"] + ")");
            Assert.Equal(name, (string)stored["Title"]);
            // "Link" is the sub-type the stored share must carry.
            Assert.Equal("Link", (string)stored["ShareSubType"]);
        }

        [Fact]
        public async Task Send_creates_the_share_with_its_expiration()
        {
            string name = Unique("invoice") + ".txt";
            PutFile("/Shared Documents/" + name, "invoice");

            // Send carries a recipient list, a subject and ExpirationDays 5.
            var share = await Json(await Send(HttpMethod.Post, Api + "Shares/Send",
                "{\"Items\":[{\"Id\":\"" + await IdOf("/Shared Documents/" + name) + "\"}],\"Emails\":[\"bob@example.com\"],\"Subject\":\"Invoice\",\"ExpirationDays\":5}"));

            var stored = CloudApi("/sf/v3/Shares(" + (string)share["Id"] + ")");
            Assert.Equal(name, (string)stored["Title"]);
            // The stored expiry must fall within four to six days from now, which allows for clock
            // differences and rounding around the 5 days requested.
            Assert.InRange((DateTime)stored["ExpirationDate"], DateTime.UtcNow.AddDays(4), DateTime.UtcNow.AddDays(6));
        }

        [Fact]
        public async Task Send_without_recipients_is_refused()
        {
            string name = Unique("memo") + ".txt";
            PutFile("/Shared Documents/" + name, "memo");

            // The same request without an Emails array must be refused with 400.
            var response = await Send(HttpMethod.Post, Api + "Shares/Send", "{\"Items\":[{\"Id\":\"" + await IdOf("/Shared Documents/" + name) + "\"}],\"Subject\":\"Memo\",\"ExpirationDays\":5}");

            Assert.Equal(System.Net.HttpStatusCode.BadRequest, response.StatusCode);
        }

        [Fact]
        public async Task A_folder_under_the_known_site_root_is_marked_as_a_cloud_favorite()
        {
            string folder = "/Shared Documents/" + Unique("Favorite");
            System.IO.Directory.CreateDirectory(Disk(folder));
            // The user's cloud id is looked up by e-mail, and the box item gives the cloud folder
            // the root is linked from.
            string userId = (string)CloudApi("/sf/v3/Users?emailaddress=alice@example.com")["Id"];
            string box = (string)CloudApi("/sf/v3/Items(box)")["Id"];
            // The client browses from the site's root: its known root is the web, linked from the user's cloud folder.
            var root = new MeldaRix.Api.Models.RemoteReference
            {
                ItemIdPath = "/",
                ChildItemId = await IdOf("/"),
                SymbolicLinkId = box,
                SymbolicLinkParent = new Uri(CloudUrl + "sf/v3/Items(" + box + ")")
            };

            // The root is encoded with Encode(false) and escaped into the query string; the
            // favorite names the folder by its item id as StreamID.
            var favorite = await Json(await Send(HttpMethod.Post, Api + "Users(" + userId + ")/Favorites?root=" + Uri.EscapeDataString(root.Encode(false)),
                "{\"Item\":{\"StreamID\":\"" + await IdOf(folder) + "\"}}"));

            Assert.NotNull((string)favorite["Id"]);
            // The folder's last path segment must appear in the user's cloud favorites.
            Assert.Contains(folder.Substring(folder.LastIndexOf('/') + 1), CloudApi("/sf/v3/Users(" + userId + ")/Favorites").ToString());
        }

        [Fact]
        public async Task A_favorite_takes_the_site_root_its_folder_lies_under()
        {
            string folder = "/Shared Documents/" + Unique("Favorite");
            System.IO.Directory.CreateDirectory(Disk(folder));
            string userId = (string)CloudApi("/sf/v3/Users?emailaddress=alice@example.com")["Id"];
            string box = (string)CloudApi("/sf/v3/Items(box)")["Id"];
            // The client came in through two site roots: another site (in the query), and this site (kept in a cookie).
            string otherSite = MeldaRix.StorageCenter.Connector.Web.Shared.ConnectorUtils.EncodeId(
                MeldaRix.Libraries.Security.Cryptography.EncryptionService.Instance.EncryptToBase64(SiteUrl + "/sites/other", SharePointConnector.Util.SPOnPremise.GetEncryptionKey()));
            // The other site's root names /sites/other by its encrypted, encoded URL and links
            // from the cloud item "fo-elsewhere".
            var other = new MeldaRix.Api.Models.RemoteReference { ItemIdPath = "/", ChildItemId = otherSite, SymbolicLinkId = "fo-elsewhere", SymbolicLinkParent = new Uri(CloudUrl + "sf/v3/Items(fo-elsewhere)") };
            var root = new MeldaRix.Api.Models.RemoteReference { ItemIdPath = "/", ChildItemId = await IdOf("/"), SymbolicLinkId = box, SymbolicLinkParent = new Uri(CloudUrl + "sf/v3/Items(" + box + ")") };

            // The query points at the other site, while the cookie, named "sfroot" plus this
            // site's ChildItemId, carries this site's root encoded with Encode(true). The favorite
            // can only succeed if the connector takes the root that contains the folder.
            var favorite = await Json(await Send(HttpMethod.Post, Api + "Users(" + userId + ")/Favorites?root=" + Uri.EscapeDataString(other.Encode(false)),
                "{\"Item\":{\"StreamID\":\"" + await IdOf(folder) + "\"}}", cookie: new System.Web.HttpCookie("sfroot" + root.ChildItemId, root.Encode(true))));

            Assert.NotNull((string)favorite["Id"]);
            Assert.Contains(folder.Substring(folder.LastIndexOf('/') + 1), CloudApi("/sf/v3/Users(" + userId + ")/Favorites").ToString());
        }
    }
}
