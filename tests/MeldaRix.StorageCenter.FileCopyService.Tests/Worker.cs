using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Infrastructure;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Newtonsoft.Json.Linq;

namespace MeldaRix.StorageCenter.FileCopyService.Tests;

/// <summary>
/// The worker as its Program.Main joins it, run on a background thread over a temporary common folder whose settings
/// files the tests write by hand; disposing stops its host.
/// </summary>
public sealed class Worker : IDisposable
{
    public static readonly string Root = Path.Combine(Path.GetTempPath(), "sc-copy-" + Guid.NewGuid().ToString("n"));

    private readonly Thread _thread;
    private readonly IHostApplicationLifetime _lifetime;

    static Worker()
    {
        CommonAppFolders.SetRoot(Root);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, true); } catch (IOException) { } catch (UnauthorizedAccessException) { }
        };
    }

    public Worker()
    {
        V6Config.SetServiceProvider(null!);
        _thread = new Thread(() => Program.Main(Array.Empty<string>())) { IsBackground = true };
        _thread.Start();
        var end = DateTime.UtcNow.AddSeconds(30);
        while (V6Config.ServiceProvider == null)
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("the worker's host was not built");
            Thread.Sleep(100);
        }
        _lifetime = V6Config.ServiceProvider.GetRequiredService<IHostApplicationLifetime>();
    }

    public IServiceProvider Services => V6Config.ServiceProvider;

    private static string StateFile => Path.Combine(CommonAppFolders.ConfigsFolder, "file-copy-service.state.json");

    /// <summary>
    /// Whether the copy task recorded a run in the service's state file (the heartbeat writes there too).
    /// </summary>
    public static bool TaskHasRun() => File.Exists(StateFile) && File.ReadAllText(StateFile).Contains("LastRunTime");

    public static void ClearState() => File.Delete(StateFile);

    /// <summary>
    /// The storage center's and the copy task's settings files, as an administrator leaves them.
    /// </summary>
    public static void WriteSettings(string storageLocation, bool enabled, JObject? storageCenterExtra = null)
    {
        var storageCenter = new JObject
        {
            ["StorageLocation"] = storageLocation,
            ["StorageCenterId"] = "sc-copy",
            ["QueueServiceUrl"] = "http://127.0.0.1:9/rest/queue.aspx",
            ["TrustedTLDs"] = "meldarix.test"
        };
        storageCenter.Merge(storageCenterExtra ?? new JObject());
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "storage-center.settings.json"),
            new JObject { ["storage-center"] = storageCenter }.ToString());
        File.WriteAllText(Path.Combine(CommonAppFolders.ConfigsFolder, "file-copy-service.settings.json"), new JObject
        {
            ["file-copy-task"] = new JObject { ["IsEnabled"] = enabled, ["Period"] = "00:00:01", ["BatchSize"] = 5, ["MaxQueueProcessingThreads"] = 2 }
        }.ToString());
    }

    public void Dispose()
    {
        _lifetime.StopApplication();
        _thread.Join(TimeSpan.FromSeconds(30));
        // The stopped host's container is disposed; nothing may reach it through V6Config.
        V6Config.SetServiceProvider(null!);
    }
}

[CollectionDefinition("worker", DisableParallelization = true)]
public class WorkerCollection
{
}
