/*
 * Carries the inputs of one download call: a token, an AuthenticatedXml value, an optional
 * download limit, the caller's IP address and user agent, and three name–value collections for
 * server, client and form values.
 */
using System.Collections.Specialized;
using MeldaRix.Libraries.RemoteStorage;


namespace MeldaRix.Libraries.StorageCenter.Model
{
    public class DownloadRequest
    {
        public string DownloadToken { get; set; }
        public AuthenticatedXml AuthenticatedXml { get; set; }
        public int? MaxDownloads { get; set; }
        public string CallerIP { get; set; }
        public string UserAgent { get; set; }

        public NameValueCollection ServerParameters { get; set; }
        public NameValueCollection ClientParameters { get; set; }
        public NameValueCollection FormKeys { get; set; }

    }
}
