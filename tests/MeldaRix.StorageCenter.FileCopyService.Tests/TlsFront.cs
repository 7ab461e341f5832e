/*
 * Runs a loopback listener that acts as an HTTPS proxy. Each connection must open with a CONNECT
 * request head and gets a 200 reply. TLS then ends here with a self-signed certificate valid from
 * a day back to a day ahead, and the decrypted bytes are copied both ways to a plain TCP port on
 * loopback. The constructor starts listening and starts the accept loop, so Port can be used as
 * soon as it returns. Dispose stops the listener, which ends the loop.
 */
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace MeldaRix.StorageCenter.FileCopyService.Tests;

/// <summary>
/// The HTTP proxy that the storage center's proxy settings name: it answers CONNECT, ends the TLS with a throw-away
/// certificate (the only one the test trusts) and passes the plain HTTP bytes on to the cloud-API stand-in.
/// </summary>
public sealed class TlsFront : IDisposable
{
    private readonly TcpListener _listener = new(IPAddress.Loopback, 0);
    private readonly int _targetPort;

    public TlsFront(int targetPort)
    {
        _targetPort = targetPort;
        using var key = RSA.Create(2048);
        var request = new CertificateRequest("CN=meldarix.test", key, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        using var certificate = request.CreateSelfSigned(DateTimeOffset.UtcNow.AddDays(-1), DateTimeOffset.UtcNow.AddDays(1));
        // Reloaded from PFX bytes so Certificate holds its own copy of the private key, apart from
        // key and certificate, which are disposed when the constructor returns.
        Certificate = X509CertificateLoader.LoadPkcs12(certificate.Export(X509ContentType.Pfx), null);
        _listener.Start();
        // The listener was bound to port 0, so the system picks a free port, which can only be
        // read back after Start.
        Port = ((IPEndPoint)_listener.LocalEndpoint).Port;
        _ = AcceptAsync();
    }

    public X509Certificate2 Certificate { get; }

    public int Port { get; }

    private async Task AcceptAsync()
    {
        while (true)
        {
            TcpClient client;
            // Stopping the listener in Dispose makes the pending accept throw one of these, which
            // ends the loop.
            try { client = await _listener.AcceptTcpClientAsync(); }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { return; }
            _ = TunnelAsync(client);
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
                // Reads one byte at a time so that nothing after the blank line ending the request
                // head is consumed, because those bytes start the TLS handshake. A closed
                // connection ends the loop early.
                while (!head.ToString().EndsWith("\r\n\r\n") && await stream.ReadAsync(one) == 1)
                {
                    head.Append((char)one[0]);
                }
                if (!head.ToString().StartsWith("CONNECT ")) return;
                await stream.WriteAsync("HTTP/1.1 200 Connection Established\r\n\r\n"u8.ToArray());
                using var tls = new SslStream(stream);
                await tls.AuthenticateAsServerAsync(Certificate);
                using var target = new TcpClient();
                await target.ConnectAsync(IPAddress.Loopback, _targetPort);
                var plain = target.GetStream();
                // Whichever direction finishes first ends the tunnel, and leaving the using blocks
                // closes both sockets.
                await Task.WhenAny(tls.CopyToAsync(plain), plain.CopyToAsync(tls));
            }
            catch (IOException) { }
            catch (SocketException) { }
            catch (System.Security.Authentication.AuthenticationException) { }
        }
    }

    public void Dispose()
    {
        _listener.Stop();
        Certificate.Dispose();
    }
}
