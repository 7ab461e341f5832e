/*
 * Enables the task with a ten-second period by default; object initializers can still override
 * both.
 */
using System;

namespace MeldaRix.StorageCenter.Common.Configuration
{
    public class SettingsSyncTaskOptions : ServiceTaskOptionsBase
    {
        public SettingsSyncTaskOptions()
        {
            IsEnabled = true;
            Period = TimeSpan.FromSeconds(10);
        }
    }
}
