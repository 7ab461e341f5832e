/*
 * Pairs a named execution delegate with its named options, and recomputes the period through the
 * evaluator at construction and on each tracked configuration change. Each recompute cancels the
 * token source behind the latest change token. That fires the runner's subscription, which then
 * reads the new Period. The first SetPeriod runs before any token exists, so its cancel does
 * nothing.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.ChangeTracking;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

public class ServiceTaskSpecification : IServiceTaskSpecification
{
    private readonly IOptionsMonitor<ServiceTaskOptionsBase> _options;
    private readonly Func<CancellationToken, Task> _executionTask;
    private readonly IServiceTaskPeriodEvaluator _periodEvaluator;
    private readonly ILogger<ServiceTaskSpecification> _logger;
    private CancellationTokenSource? _cancellationTokenSource;
    private TimeSpan _period;

    public string Name { get; }
    public TimeSpan Period => _period;
    /// <summary>
    /// Read from the current named options on each access, so log suppression follows configuration
    /// changes without a signal.
    /// </summary>
    public bool SuppressInvocationLogs => _options.Get(Name).SuppressInvocationLogs;

    public ServiceTaskSpecification(string name, IOptionsMonitor<ServiceTaskOptionsBase> options, ILogger<ServiceTaskSpecification> logger,
        IConfigurationChangeTracker configurationChangeTracker, Func<CancellationToken, Task> executionTask, IServiceTaskPeriodEvaluator periodEvaluator)
    {
        _options = options;
        _executionTask = executionTask;
        _periodEvaluator = periodEvaluator;
        _logger = logger;
        Name = name;
        SetPeriod();

        // Subscribes after the first computation, so Period is valid even if no change ever
        // arrives.
        configurationChangeTracker.OnChange(SetPeriod);
    }

    public async Task ExecuteTask(CancellationToken ct)
    {
        await _executionTask(ct);
    }

    public IChangeToken GetPeriodChangeToken()
    {
        // Each call disposes the previous source and creates a new one, so only the most recently
        // issued token is signalled by SetPeriod.
        _cancellationTokenSource?.Dispose();
        _cancellationTokenSource = new CancellationTokenSource();
        return new CancellationChangeToken(_cancellationTokenSource.Token);
    }

    private void SetPeriod()
    {
        try
        {
            var options = _options.Get(Name);
            _period = _periodEvaluator.EvaluateTaskPeriod(options);
            // Signals the waiting runner only after the new period is stored, so the runner reads
            // the updated value.
            _cancellationTokenSource?.Cancel();
        }
        catch (Exception e)
        {
            // On failure the previous period and token stay unchanged, and the runner receives no
            // signal.
            _logger.LogError(e, $"Service task base configuration is invalid. Task '{Name}'");
        }
    }
}
