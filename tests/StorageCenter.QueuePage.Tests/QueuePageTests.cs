/*
 * Hosts the queue page in a separate ASP.NET application domain and drives it with in-process GET
 * requests, checking the JSON or XML text of each reply. Site.Start copies the site's files from
 * the source tree into a fresh temp folder and creates the host there. It then calls UseSettings,
 * which runs inside the host's domain and points that domain's settings folder and storage
 * location under the temp root. Get must be called only after this setup. One Site is shared by
 * every test in QueuePageTests, so queues created by one test stay in its storage.
 */
using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Newtonsoft.Json.Linq;

namespace StorageCenter.QueuePage.Tests
{
    /// <summary>The queue page (rest/RestQueue.aspx) served by Mono's ASP.NET runtime from the site's own files.</summary>
    public class QueuePageTests
    {
        /// <summary>
        /// Started once, the first time the class is used, and reused by all its tests.
        /// </summary>
        private static readonly Site Host = Site.Start();

        [Fact]
        public void Queue_and_item_are_created_read_and_counted()
        {
            // The queue must exist before the item is created, and the item before it is read and
            // counted.
            Assert.Contains("Queue jobs created", Host.Get("op=create&qid=jobs&name=Jobs&operation=upload&fmt=json"));
            Assert.Contains("created in Queue jobs", Host.Get("op=createqitem&qid=jobs&itemID=i1&Operation=copy&CreateTimeStamp=100&ErrorCode=none&ItemBlob=b64&fmt=json"));

            var item = JObject.Parse(Host.Get("op=getqitem&qid=jobs&itemID=i1&fmt=json"));
            Assert.Equal("b64", (string)item["value"]["DataBlob"]);
            // A newly created item is read back with version "1".
            Assert.Equal("1", (string)item["value"]["version"]);
            Assert.Contains("<Queue><id>jobs</id><name>Jobs</name>", Host.Get("op=list&fmt=xml"));
            Assert.Contains("<value>1</value>", Host.Get("op=countqitem&qid=jobs&fmt=xml"));
        }

        [Fact]
        public void Xml_writes_the_items_of_a_list_of_strings_or_numbers()
        {
            // Calls the helper directly in the test's own domain, without the hosted site.
            var xml = MeldaRix.Api.Common.ApiHelper.ConvertSuccessMultiToXml("names", new[] { "a", "b" }, "sizes", new System.Collections.Generic.List<int> { 1, 2 });

            Assert.Equal("<MeldaRixResponse><error>false</error><value><names><name>a</name><name>b</name></names><sizes><size>1</size><size>2</size></sizes></value></MeldaRixResponse>", xml);
        }

        [Fact]
        public void Missing_queue_id_is_refused()
        {
            var reply = JObject.Parse(Host.Get("op=getqitem&itemID=i1&fmt=json"));

            Assert.True((bool)reply["error"]);
            Assert.Equal("Invalid request; missing 'qid'.", (string)reply["errorMessage"]);
        }
    }

    /// <summary>The site folder (markup, Web.config, bin) copied beside its own settings folder and hosted in its own application domain.</summary>
    public class Site : MarshalByRefObject
    {
        public static Site Start()
        {
            var root = Path.Combine(Path.GetTempPath(), "queue-page-" + Guid.NewGuid().ToString("n"));
            var here = Path.GetDirectoryName(typeof(Site).Assembly.Location);
            var source = here;
            // Walks up from the test assembly's folder until it finds the folder holding
            // Backend.sln, then takes the site's sources from there.
            while (!File.Exists(Path.Combine(source, "Backend.sln")))
            {
                source = Path.GetDirectoryName(source);
            }
            source = Path.Combine(source, "022_StorageCenter", "src");
            var site = Path.Combine(root, "site");
            foreach (var file in new[] { "Web.config", "Global.asax", "default.settings.json", Path.Combine("rest", "RestQueue.aspx") })
            {
                // Creates the rest subfolder before RestQueue.aspx is copied into it.
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(site, file)));
                File.Copy(Path.Combine(source, file), Path.Combine(site, file));
            }
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (var file in Directory.GetFiles(Path.Combine(source, "bin")))
            {
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
            }
            // The test assembly is added to the site's bin, so the new domain can load Site.
            File.Copy(typeof(Site).Assembly.Location, Path.Combine(site, "bin", Path.GetFileName(typeof(Site).Assembly.Location)));

            // Returns a proxy to a Site created inside the new domain, with the copied folder as
            // its root and "/" as its virtual path.
            var host = (Site)ApplicationHost.CreateApplicationHost(typeof(Site), "/", site);
            // Runs through the proxy inside the site's domain, so the settings root is changed
            // there and not in the test's domain.
            host.UseSettings(root);
            return host;
        }

        /// <summary>The machine's settings folder moved under the test's root, holding the site's defaults and a storage folder.</summary>
        public void UseSettings(string root)
        {
            CommonAppFolders.SetRoot(root);
            Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
            var storage = Path.Combine(root, "storage");
            Directory.CreateDirectory(Path.Combine(storage, "Queue"));
            // AppDomainAppPath is the copied site folder, so the defaults come from the copy made
            // in Start.
            var settings = JObject.Parse(File.ReadAllText(Path.Combine(HttpRuntime.AppDomainAppPath, "default.settings.json")));
            // Storage is redirected into the temp root, where a Queue folder was just created.
            settings["storage-center"]["StorageLocation"] = storage;
            File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"), settings.ToString());
        }

        public string Get(string query)
        {
            var output = new StringWriter();
            HttpRuntime.ProcessRequest(new PageRequest(query, output));
            return output.ToString();
        }

        /// <summary>A GET of the page; the page's folder stays in its path rather than being read as path info.</summary>
        private sealed class PageRequest : SimpleWorkerRequest
        {
            /// <summary>
            /// The base request gets only the page name; the overrides below add the rest folder to
            /// its path.
            /// </summary>
            public PageRequest(string query, TextWriter output) : base("RestQueue.aspx", query, output) { }
            public override string GetFilePath() => "/rest/RestQueue.aspx";
            public override string GetUriPath() => "/rest/RestQueue.aspx";
            public override string GetPathInfo() => "";
        }

        public override object InitializeLifetimeService()
        {
            // A null lease keeps the proxy to this host valid for as long as its domain lives.
            return null;
        }
    }
}
