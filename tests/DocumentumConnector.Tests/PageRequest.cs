/*
 * Stands in for the ASP.NET host's worker request so a test can run a page in-process. The
 * constructor fixes the verb, path, query, body and a header table. The runtime pulls those
 * through the Get overrides and pushes the status and body back through SendStatus and
 * SendResponseFromMemory. EndOfRequest sets an event that Wait blocks on, so Status and Body
 * should be read only after Wait returns true.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using System.Web;

namespace DocumentumConnector.Tests
{
    /// <summary>
    /// One request as the ASP.NET host hands it to the site: method, query, headers and body in, status and body out.
    /// </summary>
    public class PageRequest : HttpWorkerRequest
    {
        private readonly string _method;
        private readonly string _path;
        private readonly string _query;
        private readonly byte[] _body;
        /// <summary>
        /// Keyed by HttpWorkerRequest's known-header indexes; a header that was never set reads
        /// back as null from GetKnownRequestHeader.
        /// </summary>
        private readonly Dictionary<int, string> _headers = new Dictionary<int, string>();
        private readonly MemoryStream _output = new MemoryStream();
        private readonly System.Threading.ManualResetEventSlim _done = new System.Threading.ManualResetEventSlim();

        public PageRequest(string method, string path, string query, byte[] body, string contentType, string cookie, string authorization)
        {
            _method = method;
            _path = path;
            _query = query;
            // A null body becomes an empty array, so Content-Length is always present, as "0" when
            // there is no body.
            _body = body ?? new byte[0];
            _headers[HeaderContentLength] = _body.Length.ToString();
            if (contentType != null)
            {
                _headers[HeaderContentType] = contentType;
            }
            if (cookie != null)
            {
                _headers[HeaderCookie] = cookie;
            }
            if (authorization != null)
            {
                _headers[HeaderAuthorization] = authorization;
            }
            // Host is always localhost, whatever the path.
            _headers[HeaderHost] = "localhost";
        }

        /// <summary>
        /// Starts at 200, so a response for which the host never calls SendStatus still reports
        /// 200.
        /// </summary>
        public int Status { get; private set; } = 200;

        /// <summary>
        /// Decodes everything written so far as UTF-8; read before Wait returns, it may hold only
        /// part of the response.
        /// </summary>
        public string Body => Encoding.UTF8.GetString(_output.ToArray());

        /// <summary>Waits until the host has ended the request.</summary>
        public bool Wait(TimeSpan timeout) => _done.Wait(timeout);

        public override string GetUriPath() => _path;
        public override string GetQueryString() => _query;
        /// <summary>
        /// Adds "?" only for a non-empty query, so the query must not be null; "/documentum/a.aspx"
        /// with "x=1" gives "/documentum/a.aspx?x=1".
        /// </summary>
        public override string GetRawUrl() => _path + (_query.Length > 0 ? "?" + _query : "");
        public override string GetHttpVerbName() => _method;
        public override string GetHttpVersion() => "HTTP/1.1";
        public override string GetRemoteAddress() => "127.0.0.1";
        public override int GetRemotePort() => 50000;
        public override string GetLocalAddress() => "127.0.0.1";
        public override int GetLocalPort() => 80;
        public override string GetAppPath() => "/documentum";
        public override string GetFilePath() => _path;
        public override string GetAppPathTranslated() => HttpRuntime.AppDomainAppPath;
        /// <summary>
        /// Drops the first twelve characters ("/documentum/") without checking them, so
        /// "/documentum/pages/a.aspx" maps to pages\a.aspx under the app folder; a shorter path
        /// throws.
        /// </summary>
        public override string GetFilePathTranslated() => Path.Combine(HttpRuntime.AppDomainAppPath, _path.Substring("/documentum/".Length).Replace('/', Path.DirectorySeparatorChar));
        public override string GetKnownRequestHeader(int index) => _headers.TryGetValue(index, out var value) ? value : null;
        public override byte[] GetPreloadedEntityBody() => _body;
        public override int GetPreloadedEntityBodyLength() => _body.Length;
        public override int GetTotalEntityBodyLength() => _body.Length;
        public override bool IsEntireEntityBodyIsPreloaded() => true;
        /// <summary>
        /// The whole body is already handed over as preloaded, so there is never anything left to
        /// read.
        /// </summary>
        public override int ReadEntityBody(byte[] buffer, int size) => 0;
        public override void SendStatus(int statusCode, string statusDescription) => Status = statusCode;
        /// <summary>
        /// Response headers and file responses are dropped; only bytes sent from memory reach Body.
        /// </summary>
        public override void SendKnownResponseHeader(int index, string value) { }
        public override void SendUnknownResponseHeader(string name, string value) { }
        public override void SendResponseFromMemory(byte[] data, int length) => _output.Write(data, 0, length);
        public override void SendResponseFromFile(string filename, long offset, long length) { }
        public override void SendResponseFromFile(IntPtr handle, long offset, long length) { }
        public override void FlushResponse(bool finalFlush) { }
        public override void EndOfRequest() => _done.Set();

        public override string MapPath(string virtualPath)
        {
            // Unlike GetFilePathTranslated, the prefix check here ignores case and is optional, so
            // "/Documentum/bin" and "/bin" both map to the app's bin folder.
            var relative = virtualPath.StartsWith("/documentum", StringComparison.OrdinalIgnoreCase) ? virtualPath.Substring("/documentum".Length) : virtualPath;
            return Path.Combine(HttpRuntime.AppDomainAppPath, relative.TrimStart('/').Replace('/', Path.DirectorySeparatorChar));
        }
    }
}
