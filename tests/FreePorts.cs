using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;

/// <summary>
/// Free loopback ports for the test rigs' servers. A port just let go may be handed out again at once, so each caller
/// gets a port that no other caller in this process was given.
/// </summary>
internal static class FreePorts
{
    private static readonly HashSet<int> Given = new HashSet<int>();

    public static int Next()
    {
        lock (Given)
        {
            int port;
            do
            {
                var listener = new TcpListener(IPAddress.Loopback, 0);
                listener.Start();
                port = ((IPEndPoint)listener.LocalEndpoint).Port;
                listener.Stop();
            }
            while (!Given.Add(port));
            return port;
        }
    }
}
