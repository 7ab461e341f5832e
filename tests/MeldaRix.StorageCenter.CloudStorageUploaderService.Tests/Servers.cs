using System.Diagnostics;
using System.Net.Sockets;
using MeldaRix.Libraries.V6Compatibility;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MeldaRix.StorageCenter.CloudStorageUploaderService.Tests;

/// <summary>
/// Servers the tests start: azurite-blob and s3rver from PATH (npm install -g azurite s3rver), and the worker's
/// own Program.Main on a background thread, stopped through its host.
/// </summary>
internal static class Servers
{
    public static int FreePort() => FreePorts.Next();

    public static Process StartTool(string tool, string arguments, int port)
    {
        var process = Process.Start(new ProcessStartInfo(tool, arguments) { RedirectStandardOutput = true, RedirectStandardError = true })
            ?? throw new InvalidOperationException(tool + " did not start");
        process.OutputDataReceived += (_, _) => { };
        process.ErrorDataReceived += (_, _) => { };
        process.BeginOutputReadLine();
        process.BeginErrorReadLine();
        WaitFor(() => { try { using var c = new TcpClient("127.0.0.1", port); return true; } catch (SocketException) { return false; } },
            TimeSpan.FromSeconds(30), tool + " did not listen on " + port);
        return process;
    }

    public static void WaitFor(Func<bool> condition, TimeSpan timeout, string what)
    {
        var end = DateTime.UtcNow + timeout;
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException(what);
            Thread.Sleep(250);
        }
    }

    /// <summary>
    /// Runs the worker's Program.Main until the returned handle is disposed. V6Config is one per process, so the
    /// worker's container serves the in-process queue site while it runs and the site's own container after.
    /// </summary>
    public static IDisposable RunWorker(IServiceProvider site)
    {
        V6Config.SetServiceProvider(null!);
        var thread = new Thread(() => Program.Main(Array.Empty<string>())) { IsBackground = true };
        thread.Start();
        WaitFor(() => V6Config.ServiceProvider != null, TimeSpan.FromSeconds(30), "the worker's host was not built");
        var lifetime = V6Config.ServiceProvider.GetRequiredService<IHostApplicationLifetime>();
        return new Stopper(() =>
        {
            lifetime.StopApplication();
            thread.Join(TimeSpan.FromSeconds(30));
            V6Config.SetServiceProvider(site);
        });
    }

    private sealed class Stopper(Action stop) : IDisposable
    {
        public void Dispose() => stop();
    }
}
