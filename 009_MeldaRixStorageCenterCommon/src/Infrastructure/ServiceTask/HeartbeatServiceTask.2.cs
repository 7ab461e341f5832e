/*
 * Defines the heartbeat task as a service task with options, state and an implementation. Its
 * options turn it on with a short period and suppress invocation logs. Each execution writes the
 * current UTC time into the writable heartbeat state.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

public class HeartbeatServiceTask() : ProductServiceTask<HeartbeatOptions, HeartbeatState, HeartbeatServiceTaskImplementation>("heartbeat");

public class HeartbeatOptions : ServiceTaskOptionsBase
{
    public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(15);

    public HeartbeatOptions() : base()
    {
        // Period is Tolerance minus 5 seconds, 15 − 5 = 10 seconds, leaving a 5-second margin
        // inside the tolerance.
        Period = TimeSpan.FromSeconds(Tolerance.TotalSeconds - 5);
        IsEnabled = true;
        SuppressInvocationLogs = true;
    }
}

public class HeartbeatState : ComponentStateBase
{
    private DateTimeOffset _reportedAt;

    public DateTimeOffset ReportedAt
    {
        get => _reportedAt;
        init => _reportedAt = value;
    }

    /// <summary>
    /// ReportedAt is init-only, so after construction this method is the only way to change the
    /// timestamp.
    /// </summary>
    public VoidCallResult SetReportedAt(DateTimeOffset timestamp) => _reportedAt = timestamp;
}

public class HeartbeatServiceTaskImplementation(IWritableOptions<HeartbeatState> state) : IServiceTask
{
    public Task Execute(CancellationToken ct)
    {
        // UtcNow keeps stored timestamps independent of the host's time zone.
        state.TryUpdate(x => x.SetReportedAt(DateTimeOffset.UtcNow), true);

        return Task.CompletedTask;
    }
}
