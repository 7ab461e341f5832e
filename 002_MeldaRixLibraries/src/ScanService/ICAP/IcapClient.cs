using System;
using System.Collections.Generic;
using System.DirectoryServices;
using System.DirectoryServices.ActiveDirectory;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http.Headers;
using System.Net.Mime;
using System.Net.Security;
using System.Net.Sockets;
using System.Runtime.Caching;
using System.Security.Principal;
using System.Text;
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.StorageCenter;
using LogLevel = MeldaRix.Libraries.StorageCenter.LogLevel;

namespace MeldaRix.Libraries.ScanService.ICAP
{
    /// <summary>
    /// A client for performing ICAP REQMOD operations.
    /// </summary>
    /// <seealso cref="IcapClient" />
    public class IcapClient : IDisposable
    {
        private const int DefaultIcapPort = 1344;
        private const int DefaultSecureIcapPort = 11344;
        private const string IcapProtocolVersion = "1.0";
        private const string IcapUserAgent = "MeldaRix ICAP Client/1.0";
        private const string IcapHeaderTerminator = "\r\n\r\n";
        private const string IcapNewlineDelimiter = "\r\n";

        // AppendLine writes Environment.NewLine, which is "\n" off Windows; ICAP and HTTP lines end in CRLF.
        private static string Crlf(string text) => text.Replace(IcapNewlineDelimiter, "\n").Replace("\n", IcapNewlineDelimiter);
        private const string IcapReqmod = "REQMOD";
        private const string IcapRespmod = "RESPMOD";
        private const string LdapObjectSid = "objectSid";
        /// <summary>
        /// Upper bound on a single header block read by GetResponseHeaders.
        /// </summary>
        private const int MaxReceiveLength = 8192;
        private const int MaxSendLength = 8192;

        private readonly Uri _uri;
        private readonly TimeSpan _defaultOptionsTtl;
        private readonly bool _sendIetfCompatibleUserIdentity;
        private readonly ILogger _logger;
        private readonly string _reqmodHttpVerb;

        private readonly int _receiveTimeout;

        private TcpClient _tcpClient;
        private Stream _ioStream;

        /// <summary>
        /// Filled by ParseOptionsResponse; a null preview size means the server advertised none, so
        /// no Preview header is sent and the whole body goes out at once.
        /// </summary>
        private int? _supportedPreviewSize;
        private bool _isAuthenticatedUserHeaderSupported;
        private bool _isSubscriberIdHeaderSupported;
        private bool _isClientIpHeaderSupported;
        private string _istag;

        private IcapMode _icapMode;


        /// <summary>
        /// Initializes a new instance of the <see cref="IcapClient"/> class.
        /// </summary>
        /// <param name="uri">The URI of the ICAP server.</param>
        /// <param name="receiveTimeout">The receive timeout.</param>
        /// <param name="defaultOptionsTtl">The default amount of time before options requests must be resent.</param>
        /// <param name="sendIetfCompatibleUserIdentity">If true, the subscriber identity passed to ICAP clients will be
        /// the email received in the subscriber info (for example, "user@example.com"); if false, the subscriber
        /// identity will be a down-level Logon User Name (for example, "DOMAIN\user").</param>
        /// <param name="icapMode">Operation mode of ICAP client: request modification or response modification.</param>
        public IcapClient(Uri uri, TimeSpan receiveTimeout, TimeSpan defaultOptionsTtl, bool sendIetfCompatibleUserIdentity = false, ILogger logger = null, string reqmodHttpVerb = "PUT", IcapMode icapMode = IcapMode.requestModification)
        {
            _uri = uri;
            // Kept in milliseconds for TcpClient.ReceiveTimeout, so 30 seconds gives 30000; the
            // value must fit in an int.
            _receiveTimeout = Convert.ToInt32(receiveTimeout.TotalMilliseconds);
            _defaultOptionsTtl = defaultOptionsTtl;
            _sendIetfCompatibleUserIdentity = sendIetfCompatibleUserIdentity;
            _logger = logger;
            _reqmodHttpVerb = reqmodHttpVerb;
            _icapMode = icapMode;
        }

        /// <summary>
        /// Initializes this instance.
        /// </summary>
        private void Initialize()
        {
            this.Disconnect();
            var optionsResponse = this.GetOptions(true);
            this.ParseOptionsResponse(optionsResponse);
            this.Disconnect();
        }

        /// <summary>
        /// Gets the vendor platform and index-tag (ISTag) from the ICAP server.
        /// </summary>
        /// <returns>The vendor and ISTag from the ICAP server, example \"FireAVScan\" and \"600071\"</returns>
        /// <exception cref="IcapException">Server returned status code {statusCode}.</exception>
        public string GetIcapProviderVersion()
        {
            // Fetches OPTIONS fresh, bypassing the cache, and leaves the connection open, unlike
            // Initialize.
            var optionsResponse = this.GetOptions(false);
            this.ParseOptionsResponse(optionsResponse);
            return _istag;
        }

        /// <summary>
        /// Scans the specified file stream.
        /// </summary>
        /// <param name="fileStream">The file stream to scan.</param>
        /// <param name="uploadUri">The upload URI.</param>
        /// <param name="fileMimeType">Type of the supplied file stream mime.</param>
        /// <param name="userEmail">The subscriber identity passed to ICAP clients.</param>
        /// <param name="userIpAddress">The client IP address passed to ICAP clients.</param>
        /// <returns><c>true</c> if the file passes ICAP scanning; <c>false</c> otherwise.</returns>
        /// <exception cref="ArgumentException">
        /// Invalid content stream
        /// </exception>
        /// <exception cref="IcapException">Server returned status code {statusCode}.</exception>
        public bool ScanStream(Stream fileStream, Uri uploadUri, string fileMimeType = "unknown/unknown", string userEmail = null, string userIpAddress = null)
        {
            // The stream must also report Length and support Seek; both are used below.
            if (!fileStream.CanRead)
            {
                throw new ArgumentException("Invalid content stream");
            }

            string httpContentType = fileMimeType;

            string httpBodyHeader = string.Empty, httpBodyFooter = string.Empty;
            if (_reqmodHttpVerb == "POST")
            {
                // The boundary is six dashes plus the 32 hex digits of a new GUID; each part
                // delimiter puts "--" in front of it, and the closing one adds "--" at the end as
                // well.
                string boundary = "------" + Guid.NewGuid().ToString("N");
                string delimiter = "--";
                string contentDisposition = new ContentDispositionHeaderValue("form-data")
                {
                    Name = "file",
                    FileName = Uri.UnescapeDataString(uploadUri.Segments.Last())
                }.ToString();
                httpBodyHeader = Crlf(new StringBuilder(delimiter).AppendLine(boundary)
                    .Append("Content-Disposition: ").AppendLine(contentDisposition)
                    .Append("Content-Type: ").AppendLine(httpContentType)
                    .AppendLine()
                    .ToString());
                httpBodyFooter = Crlf(new StringBuilder().AppendLine()
                    .Append(delimiter).Append(boundary).Append(delimiter)
                    .AppendLine()
                    .ToString());
                httpContentType = new ContentType("multipart/form-data")
                {
                    Boundary = boundary
                }.ToString();
            }

            // Send encodes strings as ASCII, one byte per character, so these string lengths count
            // the bytes on the wire. Example: a 150-character part header, a 1000-byte file and a
            // 40-character footer give 1190.
            long httpContentLength = httpBodyHeader.Length + fileStream.Length + httpBodyFooter.Length;

            // Must run before the preview size is chosen, since it sets _supportedPreviewSize from
            // the OPTIONS reply. It also disconnects, so the scan goes out on a fresh connection
            // opened by the first Send below.
            this.Initialize();

            // The preview is the whole body when it fits, otherwise the server's advertised size.
            // Example: an advertised 4096 with a 10000-byte body gives 4096; with a 1000-byte body
            // it gives 1000. With no Preview option the whole body is sent up front.
            long previewSize = (_supportedPreviewSize == null || httpContentLength < _supportedPreviewSize.Value)
                                   ? httpContentLength
                                   : _supportedPreviewSize.Value;

            // Write the header
            this.Send((_icapMode == IcapMode.requestModification) ?
                   GetRequestHeader(uploadUri, userEmail, httpContentLength, previewSize, httpContentType, userIpAddress) :
                   GetResponseHeader(uploadUri, userEmail, httpContentLength, previewSize, httpContentType, userIpAddress));

            // Write HTTP portion of ICAP request
            if (httpContentLength > 0)
            {
                // Chunk sizes are hexadecimal, so a 4096-byte preview is announced as "1000". The
                // stream is rewound so the scan covers the file from its start, whatever the
                // caller read before.
                this.Send(string.Format("{0}{1}", previewSize.ToString("x"), IcapNewlineDelimiter));
                fileStream.Seek(0, SeekOrigin.Begin);
            }

            // If preview size == 0, should not send file content stream.
            if (previewSize > 0)
            {
                int sent = 0;

                if (httpBodyHeader.Length > 0)
                {
                    // The multipart header may be longer than the preview; whatever does not fit
                    // stays in httpBodyHeader for the continuation.
                    var httpBodyHeaderChunk = (httpBodyHeader.Length > previewSize) ? httpBodyHeader.Substring(0, (int)previewSize) : httpBodyHeader;
                    this.Send(httpBodyHeaderChunk);
                    httpBodyHeader = httpBodyHeader.Substring(httpBodyHeaderChunk.Length);
                    sent += httpBodyHeaderChunk.Length;
                }

                if (fileStream.Length > 0 && sent < previewSize)
                {
                    // Sized to what is left of the preview after the multipart header. Example: a
                    // 4096-byte preview with a 150-character header reads up to 3946 file bytes.
                    byte[] bytes = new byte[previewSize - sent];
                    int read = fileStream.Read(bytes, 0, bytes.Length);
                    this.Send(bytes, read);
                    sent += read;
                }

                if (httpBodyFooter.Length > 0 && sent < previewSize)
                {
                    long remainingPreviewSize = previewSize - sent;
                    var httpBodyFooterChunk = (httpBodyFooter.Length > remainingPreviewSize) ? httpBodyFooter.Substring(0, (int)remainingPreviewSize) : httpBodyFooter;
                    this.Send(httpBodyFooterChunk);
                    httpBodyFooter = httpBodyFooter.Substring(httpBodyFooterChunk.Length);
                }

                // Ends the data of the preview chunk.
                this.Send(IcapNewlineDelimiter);
            }

            // "ieof" tells the server the preview already holds the whole body, so it answers with
            // a verdict rather than 100 Continue. Otherwise a zero-length chunk only ends the
            // preview.
            if (_supportedPreviewSize != null && previewSize == httpContentLength)
            {
                this.Send(string.Format("0; ieof{0}", IcapNewlineDelimiter));
            }
            else if (previewSize > 0)
            {
                this.Send(string.Format("0{0}", IcapNewlineDelimiter));
            }

            // Blank line that completes the last-chunk line written just above.
            this.Send(IcapNewlineDelimiter);

            // Handle ICAP response headers
            var responseHeaders = this.GetResponseHeaders();
            var icapResponseStatusCode = this.GetStatusCode(this.GetHeaderValues(responseHeaders));

            // Any status other than 100 Continue is already the final verdict, given on the
            // preview alone; the encapsulated body of a 200 reply is not read here.
            if (icapResponseStatusCode != 100)
            {
                return this.IsRequestAccepted(icapResponseStatusCode, false);
            }

            // Only what is left after the preview goes out now: the header and footer strings were
            // trimmed above, and the file stream sits just past the bytes already sent.
            if (httpContentLength > previewSize)
            {
                if (httpBodyHeader.Length > 0)
                {
                    this.Send(string.Format("{0}{1}", httpBodyHeader.Length.ToString("x"), IcapNewlineDelimiter));
                    this.Send(httpBodyHeader);
                    this.Send(IcapNewlineDelimiter);
                }

                // Each continuation chunk carries at most 8192 bytes and is announced in hex, so a
                // full buffer is prefixed with "2000".
                byte[] bytes = new byte[MaxSendLength];
                int read;
                while ((read = fileStream.Read(bytes, 0, bytes.Length)) > 0)
                {
                    this.Send(string.Format("{0}{1}", read.ToString("x"), IcapNewlineDelimiter));
                    this.Send(bytes, read);
                    this.Send(IcapNewlineDelimiter);
                }

                if (httpBodyFooter.Length > 0)
                {
                    this.Send(string.Format("{0}{1}", httpBodyFooter.Length.ToString("x"), IcapNewlineDelimiter));
                    this.Send(httpBodyFooter);
                    this.Send(IcapNewlineDelimiter);
                }
            }

            // Zero-length chunk that ends the encapsulated body.
            this.Send(string.Format("0{0}{0}", IcapNewlineDelimiter));

            // Handle ICAP response headers
            responseHeaders = this.GetResponseHeaders();
            icapResponseStatusCode = this.GetStatusCode(this.GetHeaderValues(responseHeaders));

            // The final reply may be a 200 carrying a rewritten message, so the connection is
            // dropped before the verdict is returned.
            return this.IsRequestAccepted(icapResponseStatusCode, true);
        }

        /// <summary>
        /// Connects this instance.
        /// </summary>
        protected void Connect()
        {
            var useSslStream = _uri.Scheme.Equals("icaps", StringComparison.OrdinalIgnoreCase);
            // Uri.Port is -1 when the URI names no port and its scheme has no known default, as
            // with icap and icaps; the ICAP defaults 1344 or 11344 apply then.
            var port = (_uri.Port > 0) ? _uri.Port : (useSslStream ? DefaultSecureIcapPort : DefaultIcapPort);

            // Every Send passes through Connect, so the connection opens on first use and is
            // reused until Disconnect clears it.
            if (_tcpClient == null)
            {
                _tcpClient = new TcpClient
                {
                    ReceiveTimeout = _receiveTimeout
                };
            }

            if (!_tcpClient.Connected)
            {
                // Only the first address returned by DNS is tried.
                var icapServerAddress = Dns.GetHostAddresses(_uri.Host)[0];
                WriteLogFormat(LogLevel.Normal, LogMessageType.Verbose, string.Format("Connecting to uri: {0} at port: {1}", _uri.ToString(), port));
                _tcpClient.Connect(icapServerAddress, port);
            }

            if (_ioStream == null)
            {
                if (useSslStream)
                {
                    _ioStream = new SslStream(_tcpClient.GetStream());

                    var sslStream = _ioStream as SslStream;
                    if (!sslStream.IsAuthenticated)
                    {
                        // The server certificate is checked against the host name in the URI.
                        sslStream.AuthenticateAsClient(_uri.Host);
                    }
                }
                else
                {
                    _ioStream = _tcpClient.GetStream();
                }
            }
        }

        /// <summary>
        /// Disconnects this instance.
        /// </summary>
        protected void Disconnect()
        {
            if (_ioStream != null)
            {
                _ioStream.Close();
                // Cleared so the next Send opens a new connection instead of writing to a closed
                // stream.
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

        /// <summary>
        /// Sends the specified buffer.
        /// </summary>
        /// <param name="bytes">The byte array to send.</param>
        /// <param name="size">The length, in bytes, to send from the array.</param>
        protected void Send(byte[] bytes, int size)
        {
            this.Connect();
            _ioStream.Write(bytes, 0, size);
        }

        /// <summary>
        /// Sends the specified data.
        /// </summary>
        /// <param name="bytes">The data.</param>
        protected void Send(byte[] bytes)
        {
            this.Send(bytes, bytes.Length);
        }

        /// <summary>
        /// Sends the specified data.
        /// </summary>
        /// <param name="buffer">The data.</param>
        protected void Send(string buffer)
        {
            this.Send(Encoding.ASCII.GetBytes(buffer));
        }

        /// <summary>
        /// Gets the response headers.
        /// </summary>
        /// <param name="headerTerminator">The header terminator, "\r\n\r\n" for ICAP or "0\r\n\r\n" for HTTP.</param>
        /// <returns>A string containing the response headers, including the header terminator.</returns>
        protected string GetResponseHeaders(string headerTerminator = IcapHeaderTerminator)
        {
            try
            {
                byte[] srcHttpHeaderTerminator = System.Text.Encoding.UTF8.GetBytes(headerTerminator);
                byte[] buffer = new byte[MaxReceiveLength];
                int received = 0;

                // A reply that runs past 8192 bytes without a terminator, or a stream that closes
                // early, ends in the IcapException below.
                while (received < MaxReceiveLength)
                {
                    // Receive the next byte
                    int read;
                    // Reads one byte at a time so nothing past the header terminator is taken from
                    // the stream; the bytes that follow stay there for the next read.
                    if ((read = _ioStream.Read(buffer, received, 1)) == 0)
                    {
                        break;
                    }

                    received += read;

                    // We've received at least headerTerminator bytes. Start the check.
                    if (received > srcHttpHeaderTerminator.Length + 13)
                    {
                        byte[] tmpBuf = new byte[srcHttpHeaderTerminator.Length];
                        System.Array.Copy(buffer, received - srcHttpHeaderTerminator.Length, tmpBuf, 0, srcHttpHeaderTerminator.Length);
                        if (srcHttpHeaderTerminator.SequenceEqual(tmpBuf))
                        {
                            // Found 0\r\n\r\n, or 0\n\n, or \r\n\r\n, or \n\n
                            return Encoding.ASCII.GetString(buffer, 0, received);
                        }
                    }
                }
            }
            catch (Exception e)
            {
                // This path logs through StorageCenter.LogManager, not the optional ILogger, so it
                // is written even when no logger was given.
                StorageCenter.LogManager.WriteLog(LogLevel.High, LogMessageType.Error, string.Format("{0} Exception: {1}", "GetResponseHeaders", e));
                throw;
            }

            throw new IcapException("Failed to receive ICAP header.");
        }

        /// <summary>
        /// Gets the header values as a <see cref="Dictionary{String,String}"/>.
        /// </summary>
        /// <param name="header">The ICAP or HTTP header as a string.</param>
        /// <returns>A <see cref="Dictionary{String,String}"/> with key-value pairs from the header.</returns>
        /// <exception cref="IcapException">Invalid ICAP header.</exception>
        protected Dictionary<string, string> GetHeaderValues(string header)
        {
            // The second space-separated token of the first line becomes StatusCode; for "ICAP/1.0
            // 204 No Content" that is "204". Keys keep the server's casing under the default
            // comparer, so lookups such as "ISTag" or "Options-TTL" must match it exactly, and a
            // repeated header keeps its last value.
            var headerValues = new Dictionary<string, string>();

            // Split header into lines
            var headerLines = header.Split(new[] { IcapNewlineDelimiter }, StringSplitOptions.RemoveEmptyEntries);

            // ICAP and HTTP both have header lines
            if (headerLines.Length < 1)
            {
                throw new IcapException("Invalid ICAP header.");
            }

            // ICAP and HTTP both have a status code on the first line
            var statusHeader = headerLines[0].Split(new[] { ' ' }, StringSplitOptions.RemoveEmptyEntries);

            // HTTP only has three elements, but ICAP has more.
            if (statusHeader.Length < 2)
            {
                throw new IcapException("Missing status code in ICAP header.");
            }

            // Store the status code
            headerValues["StatusCode"] = statusHeader[1];

            // Remainder of lines are more key-value pairs
            foreach (var line in headerLines)
            {
                // Splits on the first colon only, so values that contain colons stay whole.
                var header2 = line.Split(new[] { ':' }, 2);
                if (header2.Length == 2)
                {
                    headerValues[header2[0].Trim()] = header2[1].Trim();
                }
            }

            return headerValues;
        }

        /// <summary>
        /// Determines whether the request is accepted with specified ICAP status code.
        /// </summary>
        /// <param name="statusCode">The ICAP status code.</param>
        /// <param name="flushHeader">true if ICAP status code is from the REQMOD request, otherwise false</param>
        /// <returns><c>true</c> if the request is accepted; <c>false</c> otherwise.</returns>
        /// <exception cref="IcapException">Server returned status code {statusCode}.</exception>
        private bool IsRequestAccepted(int statusCode, bool flushHeader)
        {
            // 204 means the server left the content unmodified, which counts as passing. 200 means
            // it returned a modified message, which counts as failing; when asked, the connection
            // is dropped so that message does not remain on the stream.
            // Any other code, including a late 100, throws.
            switch (statusCode)
            {
                case 200:
                    if (flushHeader)
                    {
                        this.Disconnect();
                    }
                    return false;

                case 204:
                    return true;

                default:
                    throw new IcapException(string.Format("Server returned status code {0}.", statusCode));
            }
        }

        /// <summary>
        /// Writes a log entry.
        /// </summary>
        /// <param name="level">The level.</param>
        /// <param name="messageType">Type of the log message.</param>
        /// <param name="format">The message format.</param>
        /// <param name="args">The message arguments.</param>
        private void WriteLogFormat(LogLevel level, LogMessageType messageType, string format, params object[] args)
        {
            // Without a logger every call does nothing.
            if (_logger == null)
            {
                return;
            }

            var message = string.Format(format, args);

            switch (messageType)
            {
                case LogMessageType.FatalError:
                    _logger.LogCritical(message);
                    break;

                case LogMessageType.Error:
                    _logger.LogError(message);
                    break;

                case LogMessageType.Warning:
                    _logger.LogWarning(message);
                    break;

                case LogMessageType.Verbose:
                    _logger.LogDebug(message);
                    break;

                default:
                    _logger.LogInformation(message);
                    break;
            }
        }

        /// <summary>
        /// Escapes a value for use inside an LDAP search filter.
        /// </summary>
        /// <param name="value">The raw value.</param>
        /// <returns>The escaped value.</returns>
        private static string EscapeLdapFilterValue(string value)
        {
            if (string.IsNullOrEmpty(value))
            {
                return value;
            }

            // Backslash is escaped first; escaping it later would double the backslashes added for
            // the other characters. Example: "a*b" becomes "a\2ab". Null and empty values pass
            // through unchanged.
            return value.Replace("\\", "\\5c")
                .Replace("*", "\\2a")
                .Replace("(", "\\28")
                .Replace(")", "\\29")
                .Replace("\0", "\\00");
        }

        /// <summary>
        /// Gets the authenticated user.
        /// </summary>
        /// <param name="userEmail">The user email address.</param>
        /// <returns>The value that should be sent in the X-Authenticated-User ICAP field.</returns>
        private string GetAuthenticatedUser(string userEmail)
        {
            // If user identity is not sent, then assume this is a service that does not require a directory server
            if (_sendIetfCompatibleUserIdentity || (!string.IsNullOrEmpty(_istag) && _istag.IndexOf("Vontu", StringComparison.OrdinalIgnoreCase) > -1))
            {
                // Reached in IETF-compatible mode, or when the ISTag contains "Vontu"; the email is
                // then sent as is, with no directory lookup and no WinNT path.
                WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Symantec DLP detected. Skipping Active Directory lookup for email \"{0}\".", userEmail);
                return userEmail;
            }

            string domainName = null, logonName = null;
            try
            {
                // The mail attribute is searched in the global catalog of the current forest; any
                // failure here is logged and falls through to the direct conversion below.
                using (var forest = Forest.GetCurrentForest())
                using (var globalCatalog = forest.FindGlobalCatalog())
                using (var searcher = globalCatalog.GetDirectorySearcher())
                {
                    searcher.Filter = string.Format("(mail={0})", EscapeLdapFilterValue(userEmail));
                    searcher.ReferralChasing = ReferralChasingOption.All;

                    var result = searcher.FindOne();
                    if (result != null)
                    {
                        WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" found in Active Directory.", userEmail);

                        var objectSids = result.Properties[LdapObjectSid];
                        if (objectSids.Count > 0)
                        {
                            // objectSid is a byte[], convert to NT account name
                            var objectSid = objectSids[0] as byte[];
                            if (objectSid != null)
                            {
                                var securityIdentifier = new SecurityIdentifier(objectSid, 0);
                                var ntAccount = securityIdentifier.Translate(typeof(NTAccount)).Value;

                                // Verify that NT Account is a down-level logon name (eg, DOMAIN\logon)
                                var downLevelLogon = ntAccount.Split(new[] { '\\' });
                                if (downLevelLogon.Length == 2)
                                {
                                    domainName = downLevelLogon[0];
                                    logonName = downLevelLogon[1];
                                    WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" resolved to down-level logon name \"{1}\".", userEmail, ntAccount);
                                }
                                else
                                {
                                    WriteLogFormat(LogLevel.Normal, LogMessageType.Warning, "Email \"{0}\" resolved to invalid logon name \"{1}\".", userEmail, ntAccount);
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
            catch (Exception ex)
            {
                WriteLogFormat(LogLevel.High, LogMessageType.Warning, "Error resolving email \"{0}\" to NT Account: {1}", userEmail, ex);
            }

            // If the username could not be determined from Active Directory, directly convert the underlying SMTP address to a WinNT ADsPath
            // This means that the e-mail "logon@domain" will be sent to service "WinNT://domain/logon"
            // This might be a perfectly valid service, eg, on Symantec FileShare Encryption, which uses Windows integrated authentication (NTLM or Kerberos negotiated).
            if (domainName == null || logonName == null)
            {
                var userPieces = userEmail.Split(new[] { '@' });
                domainName = userPieces[1];
                logonName = userPieces[0];
                WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Directly converting email \"{0}\" to WinNT ADsPath.", userEmail);
            }

            return string.Format("WinNT://{0}/{1}", domainName, logonName);
        }

        /// <summary>
        /// Gets the ICAP request header.
        /// </summary>
        /// <param name="httpRequestUri">The previous HTTP request URI.</param>
        /// <param name="userEmail">The user's e-mail address to send as ICAP subscriber identity.</param>
        /// <param name="httpContentLength">Length of previous the HTTP content.</param>
        /// <param name="previewSize">The maximum size of the preview data.</param>
        /// <param name="httpContentType">Type of the HTTP content.</param>
        /// <param name="userIpAddress">The user IP address.</param>
        /// <returns>The fully-formed ICAP REQMOD request, including the previous-style upload HTTP request.</returns>
        private string GetRequestHeader(Uri httpRequestUri, string userEmail, long httpContentLength, long previewSize, string httpContentType, string userIpAddress)
        {
            // Built first because its length becomes the req-body offset in the Encapsulated
            // header.
            var httpHeader = Crlf(new StringBuilder()
                .AppendFormat("{0} {1} HTTP/1.1", _reqmodHttpVerb, httpRequestUri.AbsoluteUri).AppendLine()
                .AppendFormat("Host: {0}", httpRequestUri.Authority).AppendLine()
                .AppendFormat("Content-Type: {0}", httpContentType).AppendLine()
                .AppendFormat("Content-Length: {0}", httpContentLength).AppendLine()
                .AppendLine().ToString());

            // "Allow: 204" lets the server answer 204 without echoing the content back, which
            // ScanStream treats as passing.
            var stringBuilder = new StringBuilder()
                    .AppendFormat("{0} {1} ICAP/{2}", IcapReqmod, _uri, IcapProtocolVersion).AppendLine()
                    .AppendFormat("Host: {0}", _uri.Authority).AppendLine()
                    .AppendFormat("User-Agent: {0}", IcapUserAgent).AppendLine()
                    .AppendLine("Allow: 204");

            // Preview is announced only when OPTIONS advertised one, matching how ScanStream
            // frames the body.
            if (_supportedPreviewSize != null)
            {
                stringBuilder.AppendFormat("Preview: {0}", previewSize).AppendLine();
            }

            // Identity headers are sent only for an address containing '@', and only those the
            // server listed in X-Include.
            if (userEmail != null && userEmail.Contains('@'))
            {
                // Add the X-Authenticated-User header
                if (_isAuthenticatedUserHeaderSupported)
                {
                    var authenticatedUser = GetAuthenticatedUser(userEmail);
                    WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" resolved to ICAP authenticated user \"{1}\".", userEmail, authenticatedUser);
                    // The resolved identity is sent Base64-encoded from its UTF-8 bytes.
                    stringBuilder.AppendFormat("X-Authenticated-User: {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(authenticatedUser))).AppendLine();
                }

                // Add the X-Subscriber-ID header
                if (_isSubscriberIdHeaderSupported)
                {
                    stringBuilder.AppendFormat("X-Subscriber-ID: {0}", userEmail).AppendLine();
                }
            }

            // Add the X-Client-IP header
            if (_isClientIpHeaderSupported && !string.IsNullOrEmpty(userIpAddress))
            {
                stringBuilder.AppendFormat("X-Client-IP: {0}", userIpAddress).AppendLine();
            }

            // Offsets count characters of the ASCII HTTP header: req-hdr starts at 0 and req-body
            // right after it, so a 120-character HTTP header gives req-body=120.
            stringBuilder.AppendFormat("Encapsulated: req-hdr={0}, req-body={1}", 0, httpHeader.Length).AppendLine()
                    .AppendLine()
                    .Append(httpHeader);

            return Crlf(stringBuilder.ToString());
        }

        /// <summary>
        /// Gets the ICAP response header.
        /// </summary>
        /// <param name="httpRequestUri">The previous HTTP request URI.</param>
        /// <param name="userEmail">The user's e-mail address to send as ICAP subscriber identity.</param>
        /// <param name="httpContentLength">Length of previous the HTTP content.</param>
        /// <param name="previewSize">The maximum size of the preview data.</param>
        /// <param name="httpContentType">Type of the HTTP content.</param>
        /// <param name="userIpAddress">The user IP address.</param>
        /// <returns>The fully-formed ICAP RESPMOD request, including the previous-style upload HTTP request.</returns>
        private string GetResponseHeader(Uri httpRequestUri, string userEmail, long httpContentLength, long previewSize, string httpContentType, string userIpAddress)
        {
            // Request part of HTTP response
            var httpHeaderRequest = Crlf(new StringBuilder()
                .AppendFormat("GET {0} HTTP/1.1", httpRequestUri.AbsoluteUri).AppendLine()
                .AppendFormat("Host: {0}", httpRequestUri.Authority).AppendLine()
                .AppendLine().ToString());

            // Response part of HTTP response
            var httpHeaderResponse = Crlf(new StringBuilder()
                .Append(httpHeaderRequest.ToString())
                .AppendFormat("HTTP/1.1 200 OK").AppendLine()
                .AppendFormat("Content-Type: {0}", httpContentType).AppendLine()
                .AppendFormat("Content-Length: {0}", httpContentLength).AppendLine()
                .AppendLine().ToString());

            var stringBuilder = new StringBuilder()
                    .AppendFormat("{0} {1} ICAP/{2}", IcapRespmod, _uri, IcapProtocolVersion).AppendLine()
                    .AppendFormat("Host: {0}", _uri.Authority).AppendLine()
                    .AppendFormat("User-Agent: {0}", IcapUserAgent).AppendLine()
                    .AppendLine("Allow: 204");

            if (_supportedPreviewSize != null)
            {
                stringBuilder.AppendFormat("Preview: {0}", previewSize).AppendLine();
            }

            if (userEmail != null && userEmail.Contains('@'))
            {
                // Add the X-Authenticated-User header
                if (_isAuthenticatedUserHeaderSupported)
                {
                    var authenticatedUser = GetAuthenticatedUser(userEmail);
                    WriteLogFormat(LogLevel.Normal, LogMessageType.Information, "Email \"{0}\" resolved to ICAP authenticated user \"{1}\".", userEmail, authenticatedUser);
                    stringBuilder.AppendFormat("X-Authenticated-User: {0}", Convert.ToBase64String(Encoding.UTF8.GetBytes(authenticatedUser))).AppendLine();
                }

                // Add the X-Subscriber-ID header
                if (_isSubscriberIdHeaderSupported)
                {
                    stringBuilder.AppendFormat("X-Subscriber-ID: {0}", userEmail).AppendLine();
                }
            }

            // Add the X-Client-IP header
            if (_isClientIpHeaderSupported && !string.IsNullOrEmpty(userIpAddress))
            {
                stringBuilder.AppendFormat("X-Client-IP: {0}", userIpAddress).AppendLine();
            }

            // res-hdr is the length of the synthetic GET request and res-body the length of
            // request plus response headers, because httpHeaderResponse begins with the request
            // text. Example: 80 and 70 characters give res-hdr=80 and res-body=150.
            stringBuilder.AppendFormat("Encapsulated: req-hdr={0}, res-hdr={1}, res-body={2}", 0, httpHeaderRequest.Length, httpHeaderResponse.Length).AppendLine()
                    .AppendLine()
                    .Append(httpHeaderResponse);

            return Crlf(stringBuilder.ToString());
        }

        /// <summary>
        /// Gets the options response.
        /// </summary>
        /// <param name="fromCache">If set to <c>true</c>, allow results from cache.</param>
        /// <returns>The values of the OPTIONS response from the ICAP server.</returns>
        /// <exception cref="IcapException">Server returned status code {statusCode}.</exception>
        private Dictionary<string, string> GetOptions(bool fromCache = false)
        {
            // OPTIONS replies are cached per server URI in the process-wide MemoryCache.Default,
            // so every instance for the same URI shares them until the TTL passes.
            string mcKey = null;
            if (fromCache)
            {
                mcKey = "OPTIONS " + this._uri?.ToString();
                var cachedOptions = MemoryCache.Default[mcKey] as Dictionary<string, string>;

                if (cachedOptions != null)
                {
                    return cachedOptions;
                }
            }

            var stringBuilder = new StringBuilder()
                    .AppendFormat("OPTIONS {0} ICAP/{1}", _uri, IcapProtocolVersion).AppendLine()
                    .AppendFormat("Host: {0}", _uri.Authority).AppendLine()
                    .AppendFormat("User-Agent: {0}", IcapUserAgent).AppendLine()
                    .AppendLine("Encapsulated: null-body=0")
                    .AppendLine();

            this.Send(Crlf(stringBuilder.ToString()));

            var responseHeaders = this.GetResponseHeaders();
            var optionsResponse = this.GetHeaderValues(responseHeaders);
            var statusCode = this.GetStatusCode(optionsResponse);

            // Any status other than 200 fails here, and nothing is cached.
            if (statusCode != 200)
            {
                throw new IcapException(string.Format("Server returned status code {0}.", statusCode));
            }

            if (fromCache)
            {
                // Determine the time-to-live
                int optionsTtl;
                string optionsTtlStr;
                // Options-TTL is in seconds; when it is missing or not an integer the
                // constructor's default is used, so a one-hour default gives 3600.
                if (!optionsResponse.TryGetValue("Options-TTL", out optionsTtlStr) || !int.TryParse(optionsTtlStr, out optionsTtl))
                {
                    optionsTtl = (int)this._defaultOptionsTtl.TotalSeconds;
                }

                var expiration = System.DateTimeOffset.UtcNow.AddSeconds(optionsTtl);
                // MemoryCache.Add leaves an existing entry in place, so a concurrent fetch does
                // not replace it.
                MemoryCache.Default.Add(mcKey, optionsResponse, expiration);
            }
            return optionsResponse;
        }

        /// <summary>
        /// Parses the options response.
        /// </summary>
        /// <param name="optionsResponse">The options response.</param>
        /// <exception cref="IcapException">Service does not support REQMOD.</exception>
        private void ParseOptionsResponse(Dictionary<string, string> optionsResponse)
        {
            string value;

            // Determine if REQMOD or RESPMOD is supported
            var icp = (_icapMode == IcapMode.responseModification) ? IcapRespmod : IcapReqmod;
            // A reply without Methods is taken as supporting the method needed for the current
            // mode.
            if (optionsResponse.TryGetValue("Methods", out value))
            {
                if (!value.Split(new[] { ',', ' ' }, StringSplitOptions.RemoveEmptyEntries).Contains(icp, StringComparer.OrdinalIgnoreCase))
                {
                    throw new IcapException("Service does not support " + icp + ".");
                }
            }

            // Determine the optional headers supported
            if (optionsResponse.TryGetValue("X-Include", out value))
            {
                // Substring tests on the X-Include list. Without X-Include these flags keep
                // earlier values, which are false on a new instance.
                _isAuthenticatedUserHeaderSupported = value.Contains("X-Authenticated-User");
                _isSubscriberIdHeaderSupported = value.Contains("X-Subscriber-ID");
                _isClientIpHeaderSupported = value.Contains("X-Client-IP");
            }

            // Determine the preview header supported
            if (optionsResponse.TryGetValue("Preview", out value))
            {
                // Convert.ToInt32 throws on a non-numeric Preview value; a value of 0 makes the
                // preview carry no body data.
                _supportedPreviewSize = Convert.ToInt32(value);
            }

            // Determine the istag version identifier
            if (optionsResponse.TryGetValue("ISTag", out value))
            {
                _istag = value;
            }
        }

        /// <summary>
        /// Gets the status code.
        /// </summary>
        /// <param name="response">The response.</param>
        /// <returns>The ICAP response code.</returns>
        /// <exception cref="IcapException">No status code in response.</exception>
        private int GetStatusCode(Dictionary<string, string> response)
        {
            string value;
            if (response.TryGetValue("StatusCode", out value))
            {
                // Convert.ToInt16 throws FormatException for a non-numeric code and
                // OverflowException above 32767.
                return Convert.ToInt16(value);
            }

            throw new IcapException("No status code in response.");
        }

        #region Dispose support

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        /// <param name="disposing"><c>true</c> to release both managed and unmanaged resources; <c>false</c> to release only unmanaged resources.</param>
        protected virtual void Dispose(bool disposing)
        {
            if (disposing)
            {
                this.Disconnect();
            }
        }

        /// <summary>
        /// Releases unmanaged and - optionally - managed resources.
        /// </summary>
        public void Dispose()
        {
            this.Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion
    }
}
