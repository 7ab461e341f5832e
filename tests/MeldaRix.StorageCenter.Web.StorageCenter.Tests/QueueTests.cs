/*
 * Exercises the StorageCenter site's queue REST endpoint, which keeps queues and items as files
 * under the Queue folder of the fixture's storage location. PostJson sends form-encoded operations
 * and GetJson sends query-string reads; both ask for JSON and parse the answer, whose error flag
 * the tests check instead of the HTTP status. Items carry a version that each update must quote: a
 * matching version is accepted and raised by one, and a stale one is refused. Each test uses its
 * own queue id, so tests sharing the site do not see each other's items.
 */
using System.Net;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.Web.StorageCenter.Tests;

[Collection("site")]
public class QueueTests
{
    private readonly HttpClient _client;
    private readonly string _queueFolder;

    public QueueTests(SiteFixture site)
    {
        _client = site.CreateClient();
        // Item files live here as Queue/qid/itemID, the path the locking test opens directly.
        _queueFolder = Path.Combine(site.StorageLocation, "Queue");
    }

    private async Task<JObject> PostJson(string op, params (string Key, string Value)[] form)
    {
        // The operation goes in the query string and its arguments in the form body; fmt=json
        // selects the answer format.
        var response = await _client.PostAsync("/rest/queue.aspx?op=" + op + "&fmt=json",
            new FormUrlEncodedContent(form.Select(f => new KeyValuePair<string, string>(f.Key, f.Value))));
        return JObject.Parse(await response.Content.ReadAsStringAsync());
    }

    private async Task<JObject> GetJson(string query) =>
        JObject.Parse(await _client.GetStringAsync("/rest/queue.aspx?" + query + "&fmt=json"));

    [Fact]
    public async Task QueueAndItemOperations_RoundTripThroughTheFileStore()
    {
        // Walks one item through its whole life: the queue is created, the item is added at
        // version 1 and updated to version 2, then counted, and finally the item and the queue are
        // deleted, after which getting the queue reports an error.
        Assert.False((bool)(await PostJson("create", ("qid", "q-life"), ("name", "copy queue"), ("operation", "copy")))["error"]);
        var list = await GetJson("op=list");
        Assert.Contains(list["value"]!, q => (string)q["id"]! == "q-life" && (string)q["operation"]! == "copy");

        Assert.False((bool)(await PostJson("createqitem", ("qid", "q-life"), ("itemID", "i1"), ("Operation", "copy"),
            ("CreateTimeStamp", "100"), ("ErrorCode", "0"), ("ItemBlob", "blob one")))["error"]);
        var item = await GetJson("op=getqitem&qid=q-life&itemID=i1");
        Assert.Equal("blob one", (string)item["value"]!["DataBlob"]!);
        Assert.Equal("1", (string)item["value"]!["version"]!);

        // The update quotes version 1, the item's current version, so it is accepted and the
        // stored version becomes 2.
        Assert.False((bool)(await PostJson("updateqitem", ("qid", "q-life"), ("itemID", "i1"), ("Operation", "copy"),
            ("CreateTimeStamp", "100"), ("LockTimeStamp", "200"), ("LockServerID", "sc-1"), ("ErrorCode", "0"),
            ("RetryTimeStamp", "300"), ("ItemBlob", "blob two"), ("Version", "1")))["error"]);
        var items = await GetJson("op=getqitems&qid=q-life");
        var stored = Assert.Single(items["value"]!);
        Assert.Equal("sc-1", (string)stored["LockServerID"]!);
        Assert.Equal("2", (string)stored["version"]!);
        Assert.Equal("1", (string)(await GetJson("op=countqitem&qid=q-life"))["value"]!);

        Assert.False((bool)(await PostJson("deleteqitem", ("qid", "q-life"), ("itemID", "i1")))["error"]);
        Assert.Equal("0", (string)(await GetJson("op=countqitem&qid=q-life"))["value"]!);
        Assert.False((bool)(await PostJson("delete", ("qid", "q-life")))["error"]);
        Assert.True((bool)(await GetJson("op=get&qid=q-life"))["error"]);
    }

    [Fact]
    public async Task List_InXml()
    {
        await PostJson("create", ("qid", "q-xml"), ("name", "delete queue"), ("operation", "delete"));

        // The same list comes back as XML, with an application/xml content type, when fmt=xml is
        // asked for.
        var response = await _client.GetAsync("/rest/queue.aspx?op=list&fmt=xml");

        Assert.Equal("application/xml", response.Content.Headers.ContentType!.MediaType);
        var xml = System.Xml.Linq.XDocument.Parse(await response.Content.ReadAsStringAsync());
        Assert.Contains(xml.Descendants("id"), e => e.Value == "q-xml");
    }

    /// <summary>
    /// Both updates quote version 1: the first succeeds and moves the item to version 2, so the
    /// second is stale and refused, leaving sc-a as the lock holder.
    /// </summary>
    [Fact]
    public async Task UpdateWithStaleVersion_IsRefusedAndKeepsTheItem()
    {
        await PostJson("create", ("qid", "q-ver"), ("name", "n"), ("operation", "copy"));
        await PostJson("createqitem", ("qid", "q-ver"), ("itemID", "i1"), ("Operation", "copy"),
            ("CreateTimeStamp", "1"), ("ErrorCode", "0"), ("ItemBlob", "b"));
        (string, string)[] Update(string server) => [("qid", "q-ver"), ("itemID", "i1"), ("Operation", "copy"),
            ("CreateTimeStamp", "1"), ("LockTimeStamp", "2"), ("LockServerID", server), ("ErrorCode", "0"),
            ("RetryTimeStamp", "3"), ("ItemBlob", "b"), ("Version", "1")];

        Assert.False((bool)(await PostJson("updateqitem", Update("sc-a")))["error"]);
        Assert.True((bool)(await PostJson("updateqitem", Update("sc-b")))["error"]);

        Assert.Equal("sc-a", (string)(await GetJson("op=getqitem&qid=q-ver&itemID=i1"))["value"]!["LockServerID"]!);
    }

    /// <summary>
    /// One task updates the item 200 times while three readers call get until it finishes; every
    /// read must find the item, including while an update is in progress.
    /// </summary>
    [Fact]
    public async Task GetDuringUpdates_WaitsForThem_AndAnItemDeletedMeanwhileReadsAsMissing()
    {
        await PostJson("create", ("qid", "q-race"), ("name", "n"), ("operation", "copy"));
        await PostJson("createqitem", ("qid", "q-race"), ("itemID", "i1"), ("Operation", "copy"),
            ("CreateTimeStamp", "1"), ("ErrorCode", "0"), ("ItemBlob", "b"));
        var version = 1;
        var updates = Task.Run(async () =>
        {
            for (var i = 0; i < 200; i++)
            {
                var update = await PostJson("updateqitem", ("qid", "q-race"), ("itemID", "i1"), ("Operation", "copy"),
                    ("CreateTimeStamp", "1"), ("LockTimeStamp", "2"), ("LockServerID", "sc-a"), ("ErrorCode", "0"),
                    ("RetryTimeStamp", "3"), ("ItemBlob", "b"), ("Version", version.ToString()));
                // The version only advances after a successful update, so a refused update is sent
                // again with the same number on the next pass.
                version += (bool)update["error"] ? 0 : 1;
            }
        });
        async Task Reads()
        {
            while (!updates.IsCompleted)
            {
                Assert.Equal("i1", (string)(await GetJson("op=getqitem&qid=q-race&itemID=i1"))["value"]!["id"]!);
            }
        }
        // A final version above 1 proves that at least one of the concurrent updates got through.
        await Task.WhenAll(Reads(), Reads(), Reads(), updates);
        Assert.True(version > 1);

        // Its file held as an update holds it, the item is deleted while a read waits for it.
        Task<JObject> read;
        // FileShare.None holds the item file exclusively, so the get started inside the block has
        // to wait for it.
        using (new FileStream(Path.Combine(_queueFolder, "q-race", "i1"), FileMode.Open, FileAccess.ReadWrite, FileShare.None))
        {
            read = GetJson("op=getqitem&qid=q-race&itemID=i1");
            // The delay gives the get time to reach the locked file before the delete is posted.
            await Task.Delay(300);
            Assert.False((bool)(await PostJson("deleteqitem", ("qid", "q-race"), ("itemID", "i1")))["error"]);
        }
        // Once the block releases the file, the waiting read must report the item as not found.
        Assert.Equal("Item i1 not found in Queue q-race", (string)(await read)["errorMessage"]!);
    }

    /// <summary>
    /// Items come back in creation order rather than id order: the ids sort differently from how
    /// they were created, and TopNumber=2 keeps only the first two.
    /// </summary>
    [Fact]
    public async Task GetItems_OldestFirstUpToTopNumber()
    {
        await PostJson("create", ("qid", "q-top"), ("name", "n"), ("operation", "copy"));
        foreach (var id in new[] { "c-first", "a-second", "b-third" })
        {
            await PostJson("createqitem", ("qid", "q-top"), ("itemID", id), ("Operation", "copy"),
                ("CreateTimeStamp", "1"), ("ErrorCode", "0"), ("ItemBlob", id));
            // Every item sends the same CreateTimeStamp, so the pause is what separates their
            // creation moments.
            await Task.Delay(20);
        }

        var items = await GetJson("op=getqitems&qid=q-top&TopNumber=2");

        Assert.Equal(new[] { "c-first", "a-second" }, items["value"]!.Select(i => (string)i["id"]!));
    }

    [Fact]
    public async Task Refusals()
    {
        // A get without qid answers with error code 222 and a message naming the missing
        // parameter.
        var missing = await GetJson("op=get");
        Assert.True((bool)missing["error"]);
        Assert.Equal(222, (int)missing["errorCode"]!);
        Assert.Contains("missing 'qid'", (string)missing["errorMessage"]!);

        // delete must arrive as a POST, and a POST sent as StringContent, which defaults to
        // text/plain rather than form data, is refused with 415.
        Assert.Equal(HttpStatusCode.MethodNotAllowed, (await _client.GetAsync("/rest/queue.aspx?op=delete&qid=x")).StatusCode);
        Assert.Equal(HttpStatusCode.UnsupportedMediaType,
            (await _client.PostAsync("/rest/queue.aspx?op=delete", new StringContent("qid=x"))).StatusCode);

        var remote = new HttpRequestMessage(HttpMethod.Get, "/rest/queue.aspx?op=list&fmt=json");
        // A request carrying the X-Test-Remote header must be refused with 403.
        remote.Headers.Add("X-Test-Remote", "1");
        Assert.Equal(HttpStatusCode.Forbidden, (await _client.SendAsync(remote)).StatusCode);
    }
}
