/*
 * Scans a readable, seekable stream by sending it to an ICAP server, either wrapped in an HTTP
 * request (REQMOD) or in a built HTTP response (RESPMOD), and reports whether the server left it
 * unmodified. Each ScanStream call first runs Initialize, which fetches the server's OPTIONS
 * reply, cached process-wide per URI. Initialize records the preview size, ISTag and optional
 * header support in instance fields, then closes that connection. The scan then opens a fresh
 * connection lazily through Send, streams a preview, and sends the rest only after a 100 reply.
 * Status 204 maps to true, 200 to false, and any other status raises IcapException.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Sockets;
using System.Net.Security;
using System.Runtime.Caching;
using System.Text;
using System.IO;
using System.Net.Mime;
using System.DirectoryServices.ActiveDirectory;
using System.DirectoryServices;
using System.Security.Principal;
using MeldaRix.Libraries.StorageCenter;
using Microsoft.Extensions.Logging;
using LogLevel = MeldaRix.Libraries.StorageCenter.LogLevel;


namespace MeldaRix.Libraries.ScanService.ICAP
{
    public class IcapClient : IDisposable
    {
        #region ICAP Constants
        /// <summary>
        /// Used by Connect when the URI carries no port and its scheme is not "icaps".
        /// </summary>
        private const int DefaultIcapPort = 1344;
        /// <summary>
        /// Used by Connect when the URI has no port and its scheme is "icaps", so the connection is
        /// wrapped in TLS.
        /// </summary>
        private const int DefaultSecureIcapPort = 11344;
        private const string IcapProtocolVersion = "1.0";
        // SYMC doesn't advertise ICAP/1.0 support in OPTIONS. Use this verison string.
        private const string IcapUserAgent = "MeldaRix ICAP Client/" + IcapProtocolVersion;
        /// <summary>
        /// A blank line ends an ICAP header block; GetResponseHeaders stops reading once these four
        /// bytes arrive.
        /// </summary>
        private const string IcapHeaderTerminator = "\r\n\r\n";
        private const string IcapNewlineDelimiter = "\r\n";
        // Not sure why HTTP responses require an additional newline after the terminating zero-length chunk.
        private const string HttpHeaderTerminator = "0\r\n\r\n";
        private const string IcapReqmod = "REQMOD";
        private const string IcapRespmod = "RESPMOD";
        #endregion
        private const string LdapObjectSid = "objectSid";
        /// <summary>
        /// Upper bound on the bytes GetResponseHeaders will read for one header block before giving
        /// up with an IcapException.
        /// </summary>
        private const int MaxReceiveLength = 8192;
        /// <summary>
        /// Size of the buffer used to chunk the body left over after the preview, so each chunk is
        /// at most 8192 bytes.
        /// </summary>
        private const int MaxSendLength = 8192;


        /// <summary>
        /// The scheme decides TLS ("icaps" in any case), and Host and Port give the endpoint; the
        /// whole URI is also the target of every ICAP request line.
        /// </summary>
        private readonly Uri _uri;
        private readonly TimeSpan _defaultOptionsTtl;
        private readonly bool _sendIetfCompatibleUserIdentity;
        private readonly ILogger _logger;
        private readonly string _reqmodHttpVerb;
        /// <summary>
        /// Milliseconds, applied as the socket receive timeout when Connect creates the TcpClient.
        /// </summary>
        private readonly int _receiveTimeout;

        /// <summary>
        /// Created lazily by Connect and released by Disconnect, so any Send reconnects if a
        /// previous step closed the connection.
        /// </summary>
        private TcpClient _tcpClient;
        private Stream _ioStream;
        // Preview of 0 (zero body) has the same effect as Allow: 204, as specified by RFC 3507.
        private int? _supportedPreviewSize;
        /// <summary>
        /// These three flags come from the OPTIONS X-Include header and keep their earlier values
        /// when a later reply lacks that header.
        /// </summary>
        private bool _isAuthenticatedUserHeaderSupported;
        private bool _isSubscriberIdHeaderSupported;
        private bool _isClientIpHeaderSupported;
        /// <summary>
        /// The ISTag from OPTIONS; GetAuthenticatedUser inspects it, and GetIcapProviderVersion
        /// returns it.
        /// </summary>
        private string _istag;
        private IcapMode _icapMode;

        public IcapClient(Uri uri, TimeSpan receiveTimeout, TimeSpan defaultOptionsTtl, bool sendIetfCompatibleUserIdentity = false, ILogger logger = null, string reqmodHttpVerb = "PUT", IcapMode icapMode = IcapMode.requestModification)
        {
            _uri = uri;
            // The timeout is kept as whole milliseconds, because that is what
            // TcpClient.ReceiveTimeout takes.
            _receiveTimeout = Convert.ToInt32(receiveTimeout.TotalMilliseconds);
            _defaultOptionsTtl = defaultOptionsTtl;
            _sendIetfCompatibleUserIdentity = sendIetfCompatibleUserIdentity;
            _logger = logger;
            _reqmodHttpVerb = reqmodHttpVerb;
            _icapMode = icapMode; 
        }

        private void Initialize()
        {
            // Dropping any open connection first makes the OPTIONS exchange, when not cached, run
            // on a new connection; the second Disconnect leaves the scan request its own
            // connection.
            Disconnect();
            ParseOptionsResponse(GetOptions(true));

            Disconnect();
        }

        public string GetIcapProviderVersion()
        {
            // This bypasses the cache so the ISTag is current, and it leaves the connection open;
            // the next Initialize closes it.
            ParseOptionsResponse(GetOptions(false));
            return _istag;
        }

        public bool ScanStream(Stream fileStream, Uri uploadUri, string fileMimeType = "unknown/unknown", string userEmail = null, string userIpAddress = null)
        {
            // Only readability is checked, but Length and Seek are used below, so the stream must
            // also be seekable.
            if (!fileStream.CanRead)
            {
                throw new ArgumentException("Invalid content stream");
            }

            var contentType = fileMimeType;
            var httpPreamble = string.Empty;
            var httpPostamble = string.Empty;

            // For POST the file is wrapped in a multipart/form-data body, so the server sees an
            // ordinary upload with a file name taken from the last URI segment.
            if (_reqmodHttpVerb == "POST")
            {
                var boundary = "------" + Guid.NewGuid().ToString("N");
                var dash = "--";
                var contentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "file",
                    FileName = Uri.UnescapeDataString(uploadUri.Segments.Last())
                };
                // The preamble is "--" plus the boundary line, the Content-Disposition and
                // Content-Type lines, then a blank line; the postamble closes with "--" + boundary
                // + "--".
                httpPreamble = new StringBuilder(dash)
                    .AppendLine(boundary)
                    .Append("Content-Disposition: ")
                    .AppendLine(contentDisposition.ToString())
                    .Append("Content-Type: ")
                    .AppendLine(contentType)
                    .AppendLine()
                    .ToString();
                httpPostamble = new StringBuilder()
                    .AppendLine()
                    .Append(dash)
                    .Append(boundary)
                    .AppendLine(dash)
                    .ToString();
                contentType = new ContentType("multipart/form-data") { Boundary = boundary }.ToString();
            }

            // Counted in characters for the strings plus stream bytes; this total becomes
            // Content-Length and decides how much of the body fits in the preview.
            var httpContentLength = httpPreamble.Length + fileStream.Length + httpPostamble.Length;
            Initialize();

            // The preview is capped at the advertised size. For example, Preview 1024 with a body
            // of 5000 gives 1024, and a body of 500 gives 500; with no Preview at all, the whole
            // body is the preview.
            var previewSize = !_supportedPreviewSize.HasValue || httpContentLength < _supportedPreviewSize
                ? httpContentLength
                : _supportedPreviewSize.Value;

            Send(_icapMode == IcapMode.requestModification ? GetRequestHeader(uploadUri, userEmail, httpContentLength, previewSize, contentType, userIpAddress) : GetResponseHeader(uploadUri, userEmail, httpContentLength, previewSize, contentType, userIpAddress));

            if (httpContentLength > 0)
            {
                // Opens the single preview chunk with its length in hex, e.g. 1024 becomes "400";
                // the rewind makes the file bytes start from offset 0 even if the caller had
                // already read the stream.
                Send($"{previewSize.ToString("x")}{IcapNewlineDelimiter}");
                fileStream.Seek(0, SeekOrigin.Begin);
            }

            // The preamble and postamble are only for HTTP validation and do not count towards preview size.
            if (previewSize > 0)
            {
                var bytesSent = 0;

                if (httpPreamble.Length > 0)
                {
                    // The preamble is cut at the preview limit, and whatever remains is kept in
                    // httpPreamble for the continuation after a 100 reply.
                    var previewData = httpPreamble.Length > previewSize
                        ? httpPreamble.Substring(0, (int)previewSize)
                        : httpPreamble;

                    Send(previewData);
                    httpPreamble = httpPreamble.Substring(previewData.Length);
                    bytesSent += previewData.Length;
                }

                if (fileStream.Length > 0 && bytesSent < previewSize)
                {
                    // Read may return fewer bytes than asked for, so only fileBytesSent bytes go
                    // out. The stream position advances, so the loop after a 100 reply resumes
                    // from there.
                    var previewData = new byte[previewSize - bytesSent];
                    var fileBytesSent = fileStream.Read(previewData, 0, previewData.Length);

                    Send(previewData, fileBytesSent);
                    bytesSent += fileBytesSent;
                }

                if (httpPostamble.Length > 0 && bytesSent < previewSize)
                {
                    // Only the room left in the preview is filled from the postamble; the rest
                    // stays in httpPostamble for the continuation.
                    var postambleLength = previewSize - bytesSent;
                    var previewData = httpPostamble.Length > postambleLength
                        ? httpPostamble.Substring(0, (int)postambleLength)
                        : httpPostamble;

                    Send(previewData);
                    httpPostamble = httpPostamble.Substring(previewData.Length);
                }

                // This CRLF closes the preview chunk's data.
                Send(IcapNewlineDelimiter);
            }

            if (_supportedPreviewSize.HasValue && previewSize == httpContentLength)
            {
                // "ieof" tells the server the preview already held the entire body, so no 100
                // Continue is needed. For example, a 500-byte body under Preview 1024 ends here.
                Send($"0; ieof{IcapNewlineDelimiter}");
            }
            else if (previewSize > 0)
            {
                // A plain zero-length chunk ends the preview while more data may follow after a
                // 100 reply.
                Send($"0{IcapNewlineDelimiter}");
            }
            Send(IcapNewlineDelimiter);

            // Reads exactly up to the blank line, because GetResponseHeaders reads byte by byte.
            var responseHeader = GetResponseHeaders();
            var statusCode = GetStatusCode(GetHeaderValues(responseHeader));

            // Immediate server response.
            if (statusCode != 100)
            {
                // Any status other than 100 here is the final verdict; flushHeader is false, so a
                // 200 does not force a disconnect.
                return IsRequestAccepted(statusCode, false);
            }

            // Server has not seen entire HTTP content. Send remaining content.
            if (httpContentLength > previewSize)
            {
                if (httpPreamble.Length > 0)
                {
                    // Each remaining piece goes out as its own chunk: hex length, data, then CRLF.
                    // The preamble remainder comes first, then the file in 8192-byte pieces, then
                    // the postamble remainder.
                    Send($"{httpPreamble.Length.ToString("x")}{IcapNewlineDelimiter}");
                    Send(httpPreamble);
                    Send(IcapNewlineDelimiter);
                }

                var dataBuffer = new byte[MaxSendLength];
                int bytesRead;

                while ((bytesRead = fileStream.Read(dataBuffer, 0, dataBuffer.Length)) > 0)
                {
                    Send($"{bytesRead.ToString("x")}{IcapNewlineDelimiter}");
                    Send(dataBuffer, bytesRead);
                    Send(IcapNewlineDelimiter);
                }

                if (httpPostamble.Length > 0)
                {
                    Send($"{httpPostamble.Length.ToString("x")}{IcapNewlineDelimiter}");
                    Send(httpPostamble);
                    Send(IcapNewlineDelimiter);
                }
            }

            // A zero-length chunk plus a blank line ends the chunked body.
            Send($"0{IcapNewlineDelimiter}{IcapNewlineDelimiter}");

            responseHeader = GetResponseHeaders(IcapHeaderTerminator);
            statusCode = GetStatusCode(GetHeaderValues(responseHeader));

            // Passing true makes a 200 reply drop the connection, so its modified body is never
            // read.
            return IsRequestAccepted(statusCode, true);
        }

        protected void Connect()
        {
            var useSsl = _uri.Scheme.Equals("icaps", StringComparison.OrdinalIgnoreCase);
            var port = _uri.Port > 0
                ? _uri.Port
                : useSsl
                ? DefaultSecureIcapPort
                : DefaultIcapPort;

            // Connect runs before every write, so each step below does work only when its part of
            // the connection is missing.
            if (_tcpClient == null)
            {
                _tcpClient = new TcpClient
                {
                    ReceiveTimeout = _receiveTimeout
                };
            }

            if (!_tcpClient.Connected)
            {
                // Only the first address DNS returns is tried.
                var ipAddress = Dns.GetHostAddresses(_uri.Host)[0];
                WriteLogFormat(LogLevel.Normal, LogMessageType.Verbose, $"Connecting to uri: {_uri.ToString()} at port: {port}");
                _tcpClient.Connect(ipAddress, port);
            }

            if (_ioStream == null)
            {
                if (useSsl)
                {
                    _ioStream = new SslStream(_tcpClient.GetStream());

                    var sslStream = _ioStream as SslStream;

                    if (!sslStream.IsAuthenticated)
                    {
                        // The URI host is used as the TLS server name for certificate validation.
                        sslStream.AuthenticateAsClient(_uri.Host);
                    }
                }
                else
                {
                    _ioStream = _tcpClient.GetStream();
                }
            }
        }

        protected void Disconnect()
        {
            // Both fields are nulled after closing, so repeat calls do nothing and the next
            // Connect builds everything anew.
            if (_ioStream != null)
            {
                _ioStream.Close();
                _ioStream = null;
            }
            
            if (_tcpClient != null)
            {
                if (_tcpClient.Connected)
                {
                    _tcpClient.GetStream().Close();
                }
                
                _tcpClient.Close();
                _tcpClient = null;
            }
        }

        protected void Send(byte[] bytes, int size)
        {
            Connect();
            // Every send goes through Connect first, which is how the lazily opened connection
            // comes into being.
            _ioStream.Write(bytes, 0, size);
        }

        protected void Send(byte[] bytes)
        {
            Send(bytes, bytes.Length);
        }

        protected void Send(string buffer)
        {
            // Strings are encoded as ASCII, so every header and chunk-size line goes out one byte
            // per character.
            Send(Encoding.ASCII.GetBytes(buffer));
        }

        protected string GetResponseHeaders(string headerTerminator = IcapHeaderTerminator)
        {
            try {
                
                var terminatorBytes = Encoding.UTF8.GetBytes(headerTerminator);
                var rawBytes = new byte[MaxReceiveLength];
                var totalBytesRead = 0;
                int bytesRead;

                // Reading one byte at a time means nothing past the terminator is consumed,
                // leaving any following body unread on the stream.
                while (totalBytesRead < MaxReceiveLength && (bytesRead = _ioStream.Read(rawBytes, totalBytesRead, 1)) != 0)
                {
                    totalBytesRead += bytesRead;

                    // Do not compare input until at least the required bytes have been read.
                    if (totalBytesRead > terminatorBytes.Length + 13)
                    {
                        var terminatorCheck = new byte[terminatorBytes.Length];

                        Array.Copy(rawBytes, totalBytesRead - terminatorBytes.Length, terminatorCheck, 0, terminatorBytes.Length);

                        if (terminatorBytes.SequenceEqual(terminatorCheck))
                        {
                            // The returned text includes the terminator itself.
                            return Encoding.ASCII.GetString(rawBytes, 0, totalBytesRead);
                        }
                    }
                }

            } catch (Exception e) 
            {
                string msg = $"{nameof(GetResponseHeaders)} Exception: {e}";
                LogManager.WriteLog(LogLevel.High, LogMessageType.Error, msg);
                    // Read failures such as a receive timeout are logged and rethrown unchanged.
                    throw;
            }
            


            // Reached when 8192 bytes pass without a terminator, or when the stream ends first.
            throw new IcapException("Failed to receive ICAP header.");
        }

        protected Dictionary<string, string> GetHeaderValues(string header)
        {
            var headerValues = new Dictionary<string, string>();
            // Empty entries are dropped, so the trailing blank lines of the block add nothing.
            var headerLines = header.Split(new[] { IcapNewlineDelimiter }, StringSplitOptions.RemoveEmptyEntries);

            if (headerLines.Length < 1)
            {
                throw new IcapException("Invalid ICAP header.");
            }

            var responseLine = headerLines[0].Split(new[] {' '}, StringSplitOptions.RemoveEmptyEntries);

            if (responseLine.Length < 2)
            {
                throw new IcapException("Missing status code in ICAP header.");
            }

            // The second token of the status line is the code, e.g. "ICAP/1.0 204 No Content"
            // gives "204".
            headerValues["StatusCode"] = responseLine[1];

            foreach (var headerLine in headerLines)
            {
                // Splitting at the first colon keeps colons inside values, such as in URIs. Keys
                // are compared case-sensitively, and a repeated header keeps its last value.
                var fieldValue = headerLine.Split(new[] { ':' }, 2);

                if (fieldValue.Length == 2)
                {
                    headerValues[fieldValue[0].Trim()] = fieldValue[1].Trim();
                }
            }
            
            return headerValues;
        }

        private bool IsRequestAccepted(int statusCode, bool flushHeader)
        {
            switch (statusCode)
            {
                // After a full send, a 200 reply means the server changed the content, so the scan
                // is reported as not accepted.
                case (int)HttpStatusCode.OK:
                    // Scanning Completed, and content was modified.
                    if (flushHeader)
                    {
                        // After a full send, a 200 reply carries a modified body. The connection
                        // is dropped so that body is never read.
                        Disconnect();
                    }
                    return false;
                // A 204 reply means the content is unmodified, which is the only case that returns
                // true.
                case (int)HttpStatusCode.NoContent:
                    // Scanning Completed, and content not modified.
                    return true;
                default:
                    throw new IcapException($"Server returned status code {statusCode}.");
            }
        }

        private void WriteLogFormat(LogLevel level, LogMessageType messageType, string format, params object[] args)
        {
            // With no logger, nothing is formatted or written.
            if (_logger == null)
            {
                return;
            }

            // The message goes through string.Format, so any literal braces in it would need
            // doubling.
            var formattedMessage = string.Format(format, args);

            // Message types map onto ILogger levels; Verbose becomes Debug, and any type not
            // listed becomes Information.
            switch (messageType)
            {
                case LogMessageType.FatalError:
                    _logger.LogCritical(formattedMessage);
                    break;
                case LogMessageType.Error:
                    _logger.LogError(formattedMessage);
                    break;
                case LogMessageType.Warning:
                    _logger.LogWarning(formattedMessage);
                    break;
                case LogMessageType.Verbose:
                    _logger.LogDebug(formattedMessage);
                    break;
                default:
                    _logger.LogInformation(formattedMessage);
                    break;
            }
        }

        /// <summary>
        /// Escapes the LDAP filter metacharacters as backslash-hex, e.g. "x(y)" becomes "x\28y\29",
        /// so an email cannot alter the filter's structure.
        /// </summary>
        private static string EscapeLdapFilterValue(string value)
        {
            var escaped = new StringBuilder();

            foreach (var c in value)
            {
                switch (c)
                {
                    case '\\': escaped.Append("\\5c"); break;
                    case '*': escaped.Append("\\2a"); break;
                    case '(': escaped.Append("\\28"); break;
                    case ')': escaped.Append("\\29"); break;
                    case '\0': escaped.Append("\\00"); break;
                    default: escaped.Append(c); break;
                }
            }

            return escaped.ToString();
        }

        // Returns the user identitifer for use in HTTP headers, i.e. X-Authenticated-User.
        // Attempts to construct a down-level logon name from the specified email; if Active Directory cannot be
        // searched or a matching account is not found, the username will be email's local part and the domain
        // will be the email's domain part.
        private string GetAuthenticatedUser(string userEmail)
        {
            // Symantec DLP always resolves a down-level logon name (using RFC 3221 NetBIOS object moniker syntax)
            // when IETF-compatible email identities are enabled, but providing the email will trigger this exception:
            // *** PolicyManager Exception *** (Service responded with error: 200 200 ICAP_266: 'X-Authenticated-User':
            // No such object ('ldap:///??one?(&(objectclass=user)(cn=...))'))
            if (!_sendIetfCompatibleUserIdentity && !String.IsNullOrEmpty(_istag) && _istag.IndexOf("Vontu", StringComparison.OrdinalIgnoreCase) > -1)
            {
                // In this case the raw email is returned instead of a WinNT ADsPath.
                WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Symantec DLP detected. Skipping Active Directory lookup for email \"{0}\".", userEmail);
                return userEmail;
            }

            string domain = null, username = null;

            try
            {
                // The search runs against the current forest's global catalog, so it covers every
                // domain in the forest.
                using (var forest = Forest.GetCurrentForest())
                using (var catalog = forest.FindGlobalCatalog())
                using (var searcher = catalog.GetDirectorySearcher())
                {
                    searcher.Filter = $"(mail={EscapeLdapFilterValue(userEmail)})";
                    searcher.ReferralChasing = ReferralChasingOption.External | ReferralChasingOption.Subordinate;
                    var searchResult = searcher.FindOne();

                    if (searchResult != null)
                    {
                        WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" found in Active Directory.", userEmail);
                        var objectSidValues = searchResult.Properties[LdapObjectSid];

                        if (objectSidValues.Count > 0)
                        {
                            if (objectSidValues[0] is byte[] objectSid)
                            {
                                var dlsn = new SecurityIdentifier(objectSid, 0).Translate(typeof(NTAccount)).Value;
                                var parts = dlsn.Split('\\');

                                if (parts.Length == 2)
                                {
                                    domain = parts[0];
                                    username = parts[1];
                                    WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" resolved to down-level logon name \"{1}\".", userEmail, dlsn);
                                }
                                else
                                {
                                    WriteLogFormat(LogLevel.Normal, LogMessageType.Warning, "Email \"{0}\" resolved to invalid logon name \"{1}\".", userEmail, dlsn);
                                }
                            }
                            else
                            {
                                WriteLogFormat(LogLevel.Normal, LogMessageType.Warning, "Email \"{0}\": Active Directory attribute \"{1}\" is not a byte[].", userEmail, LdapObjectSid);
                            }
                        }
                        else
                        {
                            WriteLogFormat(LogLevel.Normal, LogMessageType.Warning, "Email \"{0}\": No value for Active Directory attribute \"{1}\".", userEmail, LdapObjectSid);
                        }
                    }
                    else
                    {
                        WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" not found in Active Directory.", userEmail);
                    }
                }
            }
            catch (Exception e)
            {
                // Any directory failure is logged and falls through to the email-based fallback
                // instead of failing the scan.
                WriteLogFormat(LogLevel.High, LogMessageType.Warning, "Error resolving email \"{0}\" to NT Account: {1}", userEmail, e);
            }

            if (domain == null || username == null)
            {
                var emailParts = userEmail.Split('@');
                domain = emailParts[1];
                username = emailParts[0];
                WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Directly converting email \"{0}\" to WinNT ADsPath.", userEmail);
            }

            return $"WinNT://{domain}/{username}";
        }

        private string GetRequestHeader(Uri httpRequestUri, string userEmail, long httpContentLength, long previewSize, string httpContentType, string userIpAddress)
        {
            // The encapsulated HTTP request is built first, because its length is needed for the
            // req-body offset.
            var reqHeader = new StringBuilder()
                .AppendFormat("{0} {1} HTTP/1.1", _reqmodHttpVerb, httpRequestUri.AbsoluteUri).AppendLine()
                .AppendFormat("Host: {0}", httpRequestUri.Authority).AppendLine()
                .AppendFormat("Content-Type: {0}", httpContentType).AppendLine()
                .AppendFormat("Content-Length: {0}", httpContentLength).AppendLine()
                .AppendLine();

            var result = new StringBuilder()
                .AppendFormat("{0} {1} ICAP/{2}", IcapReqmod, _uri, IcapProtocolVersion).AppendLine()
                .AppendFormat("Host: {0}", _uri.Authority).AppendLine()
                .AppendFormat("User-Agent: {0}", IcapUserAgent).AppendLine()
                .AppendLine("Allow: 204");

            // The Preview header is sent only when the server advertised previews, matching the
            // ieof decision in ScanStream.
            if (_supportedPreviewSize.HasValue)
            {
                result.AppendFormat("Preview: {0}", previewSize).AppendLine();
            }

            if (userEmail != null && userEmail.Contains('@'))
            {
                if (_isAuthenticatedUserHeaderSupported)
                {
                    var authenticatedUser = GetAuthenticatedUser(userEmail);
                    WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" resolved to ICAP authenticated user \"{1}\".", userEmail, authenticatedUser);
                    // The identity is sent as Base64 of its UTF-8 bytes.
                    result.AppendFormat("X-Authenticated-User: {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(authenticatedUser))).AppendLine();
                }
                if (_isSubscriberIdHeaderSupported)
                {
                    result.AppendFormat("X-Subscriber-ID: {0}", userEmail).AppendLine();
                }
            }
            
            if (_isClientIpHeaderSupported && !String.IsNullOrEmpty(userIpAddress)) 
            {
                result.AppendFormat("X-Client-IP: {0}", userIpAddress).AppendLine();
            }

            // Offsets count characters from the start of the encapsulated part. For example, a
            // 120-character HTTP header gives "req-hdr=0, req-body=120".
            result.AppendFormat("Encapsulated: req-hdr=0, req-body={0}", reqHeader.Length).AppendLine()
                .AppendLine()
                .Append(reqHeader);

            return result.ToString();
        }
        
        private string GetResponseHeader(Uri httpRequestUri, string userEmail, long httpContentLength, long previewSize, string httpContentType, string userIpAddress)
        {
            var httpRequest = new StringBuilder()
                .AppendFormat("GET {0} HTTP/1.1", httpRequestUri.AbsoluteUri).AppendLine()
                .AppendFormat("Host: {0}", httpRequestUri.Authority).AppendLine()
                .AppendLine();

            // httpResponse begins with the request text, so its length is the body offset counted
            // from the start of the encapsulated data.
            var httpResponse = new StringBuilder()
                .Append(httpRequest.ToString())
                .AppendFormat("HTTP/1.1 200 OK").AppendLine()
                .AppendFormat("Content-Type: {0}", httpContentType).AppendLine()
                .AppendFormat("Content-Length: {0}", httpContentLength).AppendLine()
                .AppendLine();

            var result = new StringBuilder()
                .AppendFormat("{0} {1} ICAP/{2}", IcapRespmod, _uri, IcapProtocolVersion).AppendLine()
                .AppendFormat("Host: {0}", _uri.Authority).AppendLine()
                .AppendFormat("User-Agent: {0}", IcapUserAgent).AppendLine()
                .AppendLine("Allow: 204");

            if (_supportedPreviewSize.HasValue)
            {
                result.AppendFormat("Preview: {0}", previewSize).AppendLine();
            }

            if (userEmail != null && userEmail.Contains('@'))
            {
                if (_isAuthenticatedUserHeaderSupported)
                {
                    var authenticatedUser = GetAuthenticatedUser(userEmail);
                    WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" resolved to ICAP authenticated user \"{1}\".", userEmail, authenticatedUser);
                    result.AppendFormat("X-Authenticated-User: {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(authenticatedUser))).AppendLine();
                }
                if (_isSubscriberIdHeaderSupported)
                {
                    result.AppendFormat("X-Subscriber-ID: {0}", userEmail).AppendLine();
                }
            }
            
            if (_isClientIpHeaderSupported && !String.IsNullOrEmpty(userIpAddress)) 
            {
                result.AppendFormat("X-Client-IP: {0}", userIpAddress).AppendLine();
            }

            // For example, a 60-character request plus 70 characters of response headers gives
            // "res-hdr=60, res-body=130".
            result.AppendFormat("Encapsulated: req-hdr=0, res-hdr={0}, res-body={1}", httpRequest.Length, httpResponse.Length)
                .AppendLine()
                .AppendLine()
                .Append(httpResponse);

            return result.ToString();
        }

        private Dictionary<string, string> GetOptions(bool fromCache = false)
        {
            Dictionary<string, string> optionsResponse;
            string key = null;

            // Check cache for unexpired entry.
            if (fromCache)
            {
                // MemoryCache.Default is process-wide, so every client for the same URI shares one
                // cached OPTIONS reply.
                key = $"OPTIONS {_uri}";
                optionsResponse = MemoryCache.Default[key] as Dictionary<string, string>;

                if (optionsResponse != null)
                {
                    return optionsResponse;
                }
            }

            // Create request.
            var requestHeader = new StringBuilder()
                .AppendFormat("OPTIONS {0} ICAP/{1}", _uri, IcapProtocolVersion).AppendLine()
                .AppendFormat("Host: {0}", _uri.Authority).AppendLine()
                .AppendFormat("User-Agent: {0}", IcapUserAgent).AppendLine()
                .AppendLine("Encapsulated: null-body=0")
                .AppendLine();
            
            // Send request to the ICAP server.
            Send(requestHeader.ToString());
            // A non-200 reply throws before caching, so failures are never stored.
            var responseHeader = GetResponseHeaders();
            optionsResponse = GetHeaderValues(responseHeader);
            var returnCode = GetStatusCode(optionsResponse);

            if (returnCode != (int)HttpStatusCode.OK)
            {
                throw new IcapException($"Server returned status code {returnCode}.");
            }

            // Cache response.
            if (fromCache)
            {
                // Options-TTL is read in seconds; if it is missing or not an integer, the
                // constructor's default TTL applies.
                if (!optionsResponse.TryGetValue("Options-TTL", out var ttlString) || !int.TryParse(ttlString, out var ttl))
                {
                    ttl = (int) _defaultOptionsTtl.TotalSeconds;
                }

                var expiration = DateTimeOffset.UtcNow.AddSeconds(ttl);
                MemoryCache.Default.Add(key, optionsResponse, expiration);
            }

            return optionsResponse;
        }

        private void ParseOptionsResponse(Dictionary<string, string> optionsResponse)
        {
            string header;
            // The method that must be offered depends on the configured mode.
            var requiredMethod = _icapMode == IcapMode.responseModification ? IcapRespmod : IcapReqmod;

            // Look for the required method in Methods header. 
            if (optionsResponse.TryGetValue("Methods", out header) && 
                !header.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(requiredMethod, StringComparer.OrdinalIgnoreCase))
            {
                throw new IcapException("Service does not support "+ requiredMethod + ".");
            }

            // Check optional X-Includes.
            if (optionsResponse.TryGetValue("X-Include", out header))
            {
                // Plain substring checks on the X-Include value decide each optional header.
                _isAuthenticatedUserHeaderSupported = header.Contains("X-Authenticated-User");
                _isSubscriberIdHeaderSupported = header.Contains("X-Subscriber-ID");
                _isClientIpHeaderSupported = header.Contains("X-Client-IP");
            }

            // Check optional Preview size.
            if (optionsResponse.TryGetValue("Preview", out header))
            {
                // A non-numeric Preview value throws here, before any scan data is sent.
                _supportedPreviewSize = Convert.ToInt32(header);
            }

            if  (optionsResponse.TryGetValue("ISTag", out header))
            {
                _istag = header;
            }
        }

        private int GetStatusCode(Dictionary<string, string> response)
        {
            if (response.TryGetValue("StatusCode", out var statusCode))
            {
                // Non-numeric codes, or codes outside the Int16 range, make Convert throw instead
                // of returning.
                return Convert.ToInt16(statusCode);
            }

            throw new IcapException("No status code in response.");
        }

        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                // Only the connection is released; there is no unmanaged state to clean up when
                // disposing is false.
                Disconnect();
            }
        }

        #region IDisposable Support
        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Suppressing finalization is standard here, since Dispose(true) has already closed
            // the connection.
            Dispose(true);
            GC.SuppressFinalize(this);
        }
        #endregion
    }
}
