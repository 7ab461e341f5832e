/*
 * Defines the heartbeat task shared by service components, enabled by default with invocation
 * logging suppressed.
 */
using System;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;

public class HeartbeatServiceTask : ProductServiceTask<HeartbeatOptions, HeartbeatState, HeartbeatServiceTaskImplementation>
{
    public HeartbeatServiceTask() : base("heartbeat")
    {
    }
}

public class HeartbeatOptions : ServiceTaskOptionsBase
{
    public static readonly TimeSpan Tolerance = TimeSpan.FromSeconds(15);

    public HeartbeatOptions()
    {
        // The 15 s tolerance minus 5 gives a 10 s period, leaving a 5 s margin before the
        // tolerance is reached.
        Period = TimeSpan.FromSeconds(Tolerance.TotalSeconds - 5);
        IsEnabled = true;
        SuppressInvocationLogs = true;
    }
}
