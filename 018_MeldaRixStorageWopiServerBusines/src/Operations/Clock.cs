using System;

namespace MeldaRix.Storage.Wopi.Server.BusinessLogic.Operations
{
    /// <summary>
    /// Provides the real clock time.
    /// </summary>
    public class Clock : IClock
    {
        public DateTime GetCurrentTime()
        {
            // Returns local time, not UTC. Compare it only with other local times.
            return DateTime.Now;
        }
    }
}
