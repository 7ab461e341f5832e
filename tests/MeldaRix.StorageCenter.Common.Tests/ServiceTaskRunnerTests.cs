/*
 * Starts a real generic host the way a worker host is set up and checks that each service task
 * follows its own entry in the component's settings file. Two probe tasks record their runs in a
 * shared singleton counter. The enabled task is registered against the producer component and the
 * disabled one against the processor component. After a fixed wait the host is stopped and the
 * counts are read.
 */
using System.Collections.Concurrent;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;

namespace MeldaRix.StorageCenter.Common.Tests;

[Collection(CommonAppFoldersCollection.Name)]
public class ServiceTaskRunnerTests
{
    /// <summary>
    /// Registered as a singleton, so both probes and the test read the same counts. The concurrent
    /// dictionary keeps counting correct when tasks run on different threads.
    /// </summary>
    public sealed class Runs
    {
        private readonly ConcurrentDictionary<string, int> _counts = new();
        /// <summary>
        /// The first run of a name stores 1, and each later run adds one to the stored count.
        /// </summary>
        public void Add(string name) => _counts.AddOrUpdate(name, 1, (_, n) => n + 1);
        /// <summary>
        /// A name that never ran reads as 0 instead of throwing, which is what the disabled-task
        /// assertion relies on.
        /// </summary>
        public int Of(string name) => _counts.TryGetValue(name, out var n) ? n : 0;
    }

    public sealed class ProducerProbe(Runs runs) : IServiceTask
    {
        public Task Execute(CancellationToken ct)
        {
            runs.Add("producer");
            return Task.CompletedTask;
        }
    }

    public sealed class ProcessorProbe(Runs runs) : IServiceTask
    {
        public Task Execute(CancellationToken ct)
        {
            runs.Add("processor");
            return Task.CompletedTask;
        }
    }

    [Fact]
    public async Task Enabled_task_runs_on_its_period_and_disabled_task_never()
    {
        using var root = new TempRoot();
        var product = new Product(CommonAppFolders.ConfigsFolder);
        Directory.CreateDirectory(CommonAppFolders.ConfigsFolder);
        // The file name and section keys must match what the components read. Only the producer is
        // enabled, and both tasks are given a 300 ms period.
        File.WriteAllText(
            Path.Combine(CommonAppFolders.ConfigsFolder, "file-delete-service.settings.json"),
            "{ \"delete-queue-producer-task\": { \"IsEnabled\": true, \"Period\": \"00:00:00.300\" }," +
            "  \"delete-queue-processor-task\": { \"IsEnabled\": false, \"Period\": \"00:00:00.300\" } }");

        // Joined as a worker host joins it (see the file delete service's Program.cs).
        var builder = Host.CreateApplicationBuilder();
        // Joins the component's settings and the host setup before the probes are registered
        // against its task components.
        builder.ConfigureForProductComponent(product.FileDeleteService);
        builder.Services.AddSingleton<Runs>();
        builder.Services.AddServiceTaskImplementation<ProducerProbe>()
            .ForComponent(product.FileDeleteService.FileDeleteQueueProducerTask)
            .WithPeriod<DefaultServiceTaskPeriodEvaluator>();
        builder.Services.AddServiceTaskImplementation<ProcessorProbe>()
            .ForComponent(product.FileDeleteService.FileDeleteQueueProcessorTask)
            .WithPeriod<DefaultServiceTaskPeriodEvaluator>();

        using var host = builder.Build();
        var runs = host.Services.GetRequiredService<Runs>();
        await host.StartAsync();
        // First run after 1 s, then every 300 ms.
        await Task.Delay(TimeSpan.FromSeconds(2.2));
        await host.StopAsync();

        // The range of 2 to 8 allows for start-up delay and timer drift around the four or five
        // expected runs.
        Assert.InRange(runs.Of("producer"), 2, 8);
        Assert.Equal(0, runs.Of("processor"));
        // The component's own heartbeat task ran too and wrote its state.
        Assert.True(File.Exists(Path.Combine(CommonAppFolders.ConfigsFolder, "file-delete-service.state.json")));
    }
}
