/*
 * Keeps the heartbeat report time, set by the initialiser or later through SetReportedAt.
 */
using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class CicoHeartbeatState : ComponentStateBase
{
    private DateTime _reportedAt;

    public DateTime ReportedAt
    {
        get => _reportedAt;
        init => _reportedAt = value;
    }

    /// <summary>
    /// Converts to UTC before storing, so a Local or Unspecified value is shifted by the local
    /// offset; the init accessor stores values unchanged.
    /// </summary>
    public VoidCallResult SetReportedAt(DateTime timestamp) => _reportedAt = timestamp.ToUniversalTime();
}
