using System;
using System.IO;
using System.Web;
using System.Web.Hosting;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace DocumentumConnector.Tests
{
    /// <summary>
    /// The site as the ASP.NET host runs it: its own application domain over a copy of the site folder (Web.config,
    /// Global.asax, upload.aspx and bin/), every request through HttpRuntime (modules, Global.asax's start,
    /// Web API routing and the compiled page).
    /// </summary>
    public class HostedSite : MarshalByRefObject
    {
        private static HostedSite _instance;

        public static HostedSite Instance
        {
            get
            {
                if (_instance == null)
                {
                    var site = Path.Combine(DocumentumRig.Root, "hosted");
                    var source = Path.Combine(DocumentumRig.Repo, "020_DocumentumConnector", "src");
                    Directory.CreateDirectory(Path.Combine(site, "bin"));
                    // The site's Web.config as the test uses it (its temp folder under the test's root).
                    File.Copy(Path.Combine(DocumentumRig.SiteFolder, "Web.config"), Path.Combine(site, "Web.config"));
                    foreach (var file in new[] { "Global.asax", "upload.aspx" })
                    {
                        File.Copy(Path.Combine(source, file), Path.Combine(site, file));
                    }
                    foreach (var file in Directory.GetFiles(Path.Combine(source, "bin")))
                    {
                        File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
                    }
                    File.Copy(typeof(HostedSite).Assembly.Location, Path.Combine(site, "bin", Path.GetFileName(typeof(HostedSite).Assembly.Location)));
                    _instance = (HostedSite)ApplicationHost.CreateApplicationHost(typeof(HostedSite), "/documentum", site);
                    _instance.UseAppFolders(DocumentumRig.Root);
                }
                return _instance;
            }
        }

        /// <summary>The zone's settings folder, as the test's process uses it.</summary>
        public void UseAppFolders(string root)
        {
            CommonAppFolders.SetRoot(root);
        }

        /// <summary>One request; answers its status and body.</summary>
        public string[] Send(string method, string path, string query, byte[] body, string contentType, string authorization, string cookie)
        {
            var request = new PageRequest(method, path, query, body, contentType, cookie, authorization);
            HttpRuntime.ProcessRequest(request);
            if (!request.Wait(TimeSpan.FromSeconds(60)))
            {
                throw new TimeoutException(method + " " + path + " " + request.Status + " " + request.Body);
            }
            return new[] { request.Status.ToString(), request.Body };
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
