// Plain stand-in for a DLP server's ICAP service (RFC 3507 REQMOD, as 002's IcapClient sends it). It listens on
// 127.0.0.1 and searches each request body for a pattern (a .NET regular expression): a body without it is answered
// 204 (no modification: allowed), one holding it 200 with a blocking 403 response in place of the request (denied).
// OPTIONS advertises REQMOD, a 1024-byte preview and 204; a preview without ieof that does not already hold the
// pattern gets 100 Continue and the rest of the body is read. Any service path is accepted.
// Usage: IcapDlpStandIn [port (1345)] [pattern (CONFIDENTIAL)]
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;

namespace IcapDlpStandIn
{
    public static class Program
    {
        public static void Main(string[] args)
        {
            using var server = new IcapDlpServer(args.Length > 0 ? int.Parse(args[0]) : 1345, new Regex(args.Length > 1 ? args[1] : "CONFIDENTIAL"));
            Console.WriteLine($"ICAP DLP stand-in on icap://127.0.0.1:{server.Port}/dlp, pattern /{server.Pattern}/");
            Thread.Sleep(Timeout.Infinite);
        }
    }

    /// <summary>The server; tests start it in-process (port 0: a free port).</summary>
    public sealed class IcapDlpServer : IDisposable
    {
        private const string ISTag = "\"dlp-standin-1\"";
        private readonly TcpListener _listener;

        public int Port { get; }
        public Regex Pattern { get; }

        public IcapDlpServer(int port, Regex pattern)
        {
            Pattern = pattern;
            _listener = new TcpListener(IPAddress.Loopback, port);
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            _ = AcceptAsync();
        }

        private async Task AcceptAsync()
        {
            while (true)
            {
                TcpClient client;
                try { client = await _listener.AcceptTcpClientAsync(); }
                catch (Exception ex) when (ex is ObjectDisposedException || ex is SocketException) { return; }
                _ = Task.Run(() => Serve(client));
            }
        }

        /// <summary>Answers the requests of one connection until the client closes it.</summary>
        private void Serve(TcpClient client)
        {
            using (client)
            using (var stream = client.GetStream())
            {
                try
                {
                    string head;
                    while ((head = ReadUntil(stream, "\r\n\r\n")) != null)
                    {
                        var lines = head.Split("\r\n", StringSplitOptions.RemoveEmptyEntries);
                        var headers = lines.Skip(1).Select(l => l.Split(':', 2)).Where(p => p.Length == 2)
                            .ToDictionary(p => p[0].Trim(), p => p[1].Trim(), StringComparer.OrdinalIgnoreCase);
                        string method = lines[0].Split(' ')[0];
                        if (method == "OPTIONS")
                        {
                            Write(stream, "ICAP/1.0 200 OK\r\nMethods: REQMOD\r\nService: ICAP DLP stand-in\r\nISTag: " + ISTag +
                                "\r\nAllow: 204\r\nPreview: 1024\r\nTransfer-Preview: *\r\nOptions-TTL: 3600\r\nEncapsulated: null-body=0\r\n\r\n");
                        }
                        else if (method == "REQMOD")
                        {
                            Write(stream, Reqmod(stream, headers) ? Blocked() : "ICAP/1.0 204 No Content\r\nISTag: " + ISTag + "\r\nEncapsulated: null-body=0\r\n\r\n");
                        }
                        else
                        {
                            Write(stream, "ICAP/1.0 405 Method Not Allowed\r\nISTag: " + ISTag + "\r\nEncapsulated: null-body=0\r\n\r\n");
                        }
                    }
                }
                catch (IOException)
                {
                    // The client went away.
                }
            }
        }

        /// <summary>Reads the encapsulated request; true when its body holds the pattern.</summary>
        private bool Reqmod(NetworkStream stream, Dictionary<string, string> headers)
        {
            var encapsulated = (headers.GetValueOrDefault("Encapsulated") ?? string.Empty).Split(',')
                .Select(p => p.Trim().Split('=')).Where(p => p.Length == 2).ToDictionary(p => p[0], p => int.Parse(p[1]));
            if (!encapsulated.TryGetValue("req-body", out int bodyAt))
            {
                // No body: the request header block alone (up to null-body) is read.
                ReadExactly(stream, encapsulated.GetValueOrDefault("null-body"));
                return false;
            }
            ReadExactly(stream, bodyAt);
            var body = new StringBuilder();
            bool whole = ReadChunks(stream, body);
            if (!whole && headers.ContainsKey("Preview"))
            {
                if (Pattern.IsMatch(body.ToString()))
                {
                    return true;
                }
                Write(stream, "ICAP/1.0 100 Continue\r\n\r\n");
                ReadChunks(stream, body);
            }
            return Pattern.IsMatch(body.ToString());
        }

        /// <summary>Reads chunks up to the zero-length one; true when it carries ieof (the body is complete).</summary>
        private static bool ReadChunks(NetworkStream stream, StringBuilder body)
        {
            while (true)
            {
                string line = ReadUntil(stream, "\r\n") ?? throw new IOException("The connection closed within the body.");
                int size = Convert.ToInt32(line.Split(';')[0].Trim(), 16);
                if (size == 0)
                {
                    ReadUntil(stream, "\r\n");
                    return line.Contains("ieof");
                }
                body.Append(Encoding.Latin1.GetString(ReadExactly(stream, size)));
                ReadUntil(stream, "\r\n");
            }
        }

        private static string Blocked()
        {
            string http = "HTTP/1.1 403 Forbidden\r\nContent-Type: text/plain\r\n\r\n";
            string text = "Blocked by data loss prevention policy.";
            return "ICAP/1.0 200 OK\r\nISTag: " + ISTag + "\r\nEncapsulated: res-hdr=0, res-body=" + http.Length + "\r\n\r\n" +
                http + text.Length.ToString("x") + "\r\n" + text + "\r\n0\r\n\r\n";
        }

        /// <summary>The text up to and without the terminator; null when the connection closed first.</summary>
        private static string ReadUntil(NetworkStream stream, string terminator)
        {
            var text = new StringBuilder();
            int b;
            while ((b = stream.ReadByte()) >= 0)
            {
                text.Append((char)b);
                if (text.Length >= terminator.Length && text.ToString(text.Length - terminator.Length, terminator.Length) == terminator)
                {
                    return text.ToString(0, text.Length - terminator.Length);
                }
            }
            return null;
        }

        private static byte[] ReadExactly(NetworkStream stream, int count)
        {
            var bytes = new byte[count];
            stream.ReadExactly(bytes);
            return bytes;
        }

        private static void Write(NetworkStream stream, string text) => stream.Write(Encoding.Latin1.GetBytes(text));

        public void Dispose() => _listener.Stop();
    }
}
