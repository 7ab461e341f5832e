/*
 * Accepts connections on a loopback port the system picks and reads each client's request head one
 * byte at a time up to the blank line. For a CONNECT request it opens a connection to the port
 * given at construction, answers 200 and relays bytes both ways. Any other request is closed with
 * no answer. The host named in the CONNECT line is never read, so every tunnel ends at the same
 * local port.
 */
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Threading.Tasks;

namespace MeldaRix.Storage.Wopi.Tests
{
    /// <summary>
    /// The HTTP proxy the storage center's settings name: it answers CONNECT for the cloud's name and tunnels the bytes
    /// to the cloud-API stand-in's HTTPS endpoint on 127.0.0.1.
    /// </summary>
    public sealed class ProxyFront
    {
        /// <summary>
        /// Port 0 lets the system choose a free port; the constructor reads the chosen one back
        /// into Port after Start.
        /// </summary>
        private readonly TcpListener _listener = new TcpListener(IPAddress.Loopback, 0);
        private readonly int _cloudPort;

        public ProxyFront(int cloudPort)
        {
            _cloudPort = cloudPort;
            _listener.Start();
            Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
            Task.Run(AcceptAsync);
        }

        public int Port { get; }

        private async Task AcceptAsync()
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                var _ = TunnelAsync(client);
            }
        }

        private async Task TunnelAsync(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var stream = client.GetStream();
                    var head = new StringBuilder();
                    var one = new byte[1];
                    // Reading one byte at a time stops exactly at the end of the head, so the
                    // bytes the client sends next, its TLS handshake, stay in the stream for the
                    // relay.
                    while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one, 0, 1) == 1)
                    {
                        head.Append((char)one[0]);
                    }
                    if (!head.ToString().StartsWith("CONNECT "))
                    {
                        return;
                    }
                    using (var target = new TcpClient())
                    {
                        await target.ConnectAsync(IPAddress.Loopback, _cloudPort);
                        var established = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection Established\r\n\r\n");
                        await stream.WriteAsync(established, 0, established.Length);
                        var onward = target.GetStream();
                        // The tunnel closes as soon as either direction finishes copying; leaving
                        // the using block then disposes both connections.
                        await Task.WhenAny(stream.CopyToAsync(onward), onward.CopyToAsync(stream));
                    }
                }
                catch (IOException) { }
                catch (SocketException) { }
            }
        }
    }
}
