using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Web;
using System.Web.Hosting;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.Security.ZoneAuthentication;
using MeldaRix.Security.ZoneAuthentication.UrlSigning;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace StorageCenter.Api.Proxy.Server.Tests
{
    /// <summary>rest/storagecenter.aspx?op=uploadcomplete served by Mono's ASP.NET runtime from the site's own files.</summary>
    public class UploadCompletePageTests
    {
        private static string Post(string query, byte[] body)
        {
            var url = new UrlSigner(new ZoneSecretFinder(new ZoneSecretRepository(ProxyRig.ZoneId, ProxyRig.ZoneSecret)), new Clock())
                .Sign(new Uri("http://localhost/rest/storagecenter.aspx?" + query), applicationControlPlaneId: ProxyRig.ZoneId);
            return PageSite.Start(ProxyRig.Root, ProxyRig.CertificateHash).Post(url.Query.TrimStart('?'), body);
        }

        [Fact]
        public void Upload_notice_goes_to_the_cloud_with_names_encrypted_and_its_acknowledgement_comes_back_in_plain()
        {
            var name = "Budget " + Guid.NewGuid().ToString("n").Substring(0, 6) + ".xlsx";
            var notice = new MeldaRixUploadNotification { UploadID = "up1", IsLastFile = true };
            notice.Add(new ItemUpload(name, 12, "fi_up1", "d41d8cd98f00b204e9800998ecf8427e"));

            var reply = Post("op=uploadcomplete&uploadid=up1", Encoding.UTF8.GetBytes(notice.ToXmlString()));

            Assert.Contains("Filename=\"" + name + "\"", reply);
            var cloudNames = ProxyRig.Cloud("GET", "/sf/v3/Items(fotop)/Children")["value"].Select(i => (string)i["Name"]).ToList();
            Assert.DoesNotContain(name, cloudNames);
            Assert.Contains(name, cloudNames.Select(n => MeldaRix.Libraries.StorageCenter.ProxyServiceHelpers.EncryptAES(n, ProxyRig.MetaKey, false)));
        }

        [Fact]
        public void Unsigned_notice_is_refused()
        {
            Assert.Equal("403", PageSite.Start(ProxyRig.Root, ProxyRig.CertificateHash).Post("op=uploadcomplete&uploadid=up2", new byte[0], status: true));
        }
    }

    /// <summary>The site folder (markup, Web.config, bin) copied and hosted in its own application domain, reading the rig's zone.</summary>
    public class PageSite : MarshalByRefObject
    {
        private static PageSite _site;

        public static PageSite Start(string root, string certificateHash)
        {
            if (_site != null)
            {
                return _site;
            }
            var source = Path.GetDirectoryName(typeof(PageSite).Assembly.Location);
            while (!File.Exists(Path.Combine(source, "Backend.sln")))
            {
                source = Path.GetDirectoryName(source);
            }
            source = Path.Combine(source, "010_StorageCenterApiProxyServer", "src");
            var site = Path.Combine(root, "site");
            foreach (var file in new[] { "Web.config", "Global.asax", "log4net.config", Path.Combine("rest", "storagecenter.aspx") })
            {
                Directory.CreateDirectory(Path.GetDirectoryName(Path.Combine(site, file)));
                File.Copy(Path.Combine(source, file), Path.Combine(site, file));
            }
            Directory.CreateDirectory(Path.Combine(site, "bin"));
            foreach (var file in Directory.GetFiles(Path.Combine(source, "bin")))
            {
                File.Copy(file, Path.Combine(site, "bin", Path.GetFileName(file)));
            }
            File.Copy(typeof(PageSite).Assembly.Location, Path.Combine(site, "bin", Path.GetFileName(typeof(PageSite).Assembly.Location)), true);
            _site = (PageSite)ApplicationHost.CreateApplicationHost(typeof(PageSite), "/", site);
            _site.UseZone(root, certificateHash);
            return _site;
        }

        /// <summary>The rig's settings folder, and its stand-in's certificate trusted.</summary>
        public void UseZone(string root, string certificateHash)
        {
            CommonAppFolders.SetRoot(root);
            ServicePointManager.ServerCertificateValidationCallback = (sender, certificate, chain, errors) =>
                errors == System.Net.Security.SslPolicyErrors.None || (certificate != null && certificate.GetCertHashString() == certificateHash);
        }

        public string Post(string query, byte[] body, bool status = false)
        {
            var output = new StringWriter();
            var request = new PageRequest(query, body, output);
            HttpRuntime.ProcessRequest(request);
            return status ? request.Status.ToString() : output.ToString();
        }

        /// <summary>A POST of the page with its body; the page's folder stays in its path rather than being read as path info.</summary>
        private sealed class PageRequest : SimpleWorkerRequest
        {
            private readonly byte[] _body;

            public PageRequest(string query, byte[] body, TextWriter output) : base("storagecenter.aspx", query, output)
            {
                _body = body;
            }

            public int Status { get; private set; } = 200;
            public override string GetFilePath() => "/rest/storagecenter.aspx";
            public override string GetUriPath() => "/rest/storagecenter.aspx";
            public override string GetPathInfo() => "";
            public override string GetHttpVerbName() => "POST";
            public override string GetKnownRequestHeader(int index) =>
                index == HeaderContentLength ? _body.Length.ToString() : index == HeaderContentType ? "text/xml" : base.GetKnownRequestHeader(index);
            public override byte[] GetPreloadedEntityBody() => _body;
            public override bool IsEntireEntityBodyIsPreloaded() => true;
            public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;
        }

        public override object InitializeLifetimeService()
        {
            return null;
        }
    }
}
