/*
 * Shared base for task options: an enable flag, a run period and a log-suppression switch.
 */
using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class ServiceTaskOptionsBase : ComponentOptionsBase
    {
        /// <summary>
        /// Protected so derived classes and SetIsEnabled can change the flag after initialization.
        /// </summary>
        protected bool _isEnabled;

        public bool IsEnabled
        {
            get { return _isEnabled; }
            init { _isEnabled = value; }
        }

        public TimeSpan Period { get; init; }

        public bool SuppressInvocationLogs { get; init; }

        public VoidCallResult SetIsEnabled(bool isEnabled)
        {
            return _isEnabled = isEnabled;
        }
    }
}
