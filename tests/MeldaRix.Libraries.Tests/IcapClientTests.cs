/*
 * Runs IcapClient against a real c-icap server that the IcapServer fixture starts once for the
 * test class. The fixture finds the start script by walking up from the test assembly's folder,
 * runs it and fails if the script exits non-zero. Dispose kills the process named in the pid file
 * and waits for the port to close, so the next run can bind it again. The tests scan a clean text
 * and the EICAR test string in both ICAP modes, and ask the server for its service tag.
 */
using System.Diagnostics;
using System.Text;
using MeldaRix.Libraries.ScanService.ICAP;

namespace MeldaRix.Libraries.Tests;

/// <summary>
/// Debian's c-icap with its clamav virus-scan service, started on a port of its own by
/// tests/icap/start-icap.sh (which also makes the EICAR signature with sigtool).
/// </summary>
public sealed class IcapServer : IDisposable
{
    /// <summary>
    /// The one port used for the script argument, the pid-file folder and every client URI.
    /// </summary>
    public const int Port = 11354;

    public IcapServer()
    {
        var dir = Path.GetDirectoryName(typeof(IcapServer).Assembly.Location);
        // Climbs parent folders until one holds tests/icap/start-icap.sh; past the filesystem root
        // dir becomes null, and that turns into a FileNotFoundException.
        while (dir != null && !File.Exists(Path.Combine(dir, "tests", "icap", "start-icap.sh")))
        {
            dir = Path.GetDirectoryName(dir);
        }
        var script = Path.Combine(dir ?? throw new FileNotFoundException("tests/icap/start-icap.sh"), "tests", "icap", "start-icap.sh");
        // Standard error is read to the end before WaitForExit, so a script that writes a lot of
        // error output cannot block on a full pipe.
        using var start = Process.Start(new ProcessStartInfo("bash", $"\"{script}\" {Port}") { UseShellExecute = false, RedirectStandardError = true })!;
        var error = start.StandardError.ReadToEnd();
        start.WaitForExit();
        // A non-zero exit fails the whole fixture, with the script's error output in the message.
        if (start.ExitCode != 0)
        {
            throw new InvalidOperationException("c-icap did not start: " + error);
        }
    }

    public void Dispose()
    {
        // A graceful stop lets c-icap end its children, which hold the listening socket; the
        // next run waits for the port to close before starting again.
        var pidFile = $"/tmp/c-icap-{Port}/c-icap.pid";
        // With no pid file there is nothing to kill, but the port is still polled.
        if (File.Exists(pidFile))
        {
            using var kill = Process.Start(new ProcessStartInfo("kill", File.ReadAllText(pidFile).Trim()) { UseShellExecute = false })!;
            kill.WaitForExit();
        }
        // Polls at most 50 times, 200 ms apart, so it waits about 10 seconds at most and stops as
        // soon as a connection is refused.
        for (var i = 0; i < 50 && PortOpen(); i++)
        {
            Thread.Sleep(200);
        }
    }

    /// <summary>
    /// The port counts as open when a TCP connect succeeds and as closed when the connect throws
    /// SocketException.
    /// </summary>
    private static bool PortOpen()
    {
        try
        {
            using var client = new System.Net.Sockets.TcpClient("127.0.0.1", Port);
            return true;
        }
        catch (System.Net.Sockets.SocketException)
        {
            return false;
        }
    }
}

public class IcapClientTests : IClassFixture<IcapServer>
{
    /// <summary>
    /// The standard EICAR antivirus test string, which the script's signature lets clamav detect.
    /// </summary>
    private const string Eicar = @"X5O!P%@AP[4\PZX54(P^)7CC)7}$EICAR-STANDARD-ANTIVIRUS-TEST-FILE!$H+H*";

    /// <summary>
    /// Builds a new client for each scan against the avscan service and sends the text as ASCII;
    /// the tests read true as clean and false as caught.
    /// </summary>
    private static bool Scan(string content, IcapMode mode)
    {
        using var client = new IcapClient(new Uri($"icap://127.0.0.1:{IcapServer.Port}/avscan"), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5), icapMode: mode);
        using var file = new MemoryStream(Encoding.ASCII.GetBytes(content));
        return client.ScanStream(file, new Uri("https://storage.example.test/upload/report.txt"), "text/plain", "user@example.test", "127.0.0.1");
    }

    [Theory]
    [InlineData(IcapMode.requestModification)]
    [InlineData(IcapMode.responseModification)]
    public void A_clean_file_passes_and_the_eicar_file_is_caught(IcapMode mode)
    {
        Assert.True(Scan("quarterly numbers, nothing to see here", mode));
        Assert.False(Scan(Eicar, mode));
    }

    [Fact]
    public void The_server_reports_its_service_tag()
    {
        using var client = new IcapClient(new Uri($"icap://127.0.0.1:{IcapServer.Port}/avscan"), TimeSpan.FromSeconds(30), TimeSpan.FromMinutes(5));
        // Any non-empty service tag passes; its content is not checked.
        Assert.False(string.IsNullOrEmpty(client.GetIcapProviderVersion()));
    }
}
