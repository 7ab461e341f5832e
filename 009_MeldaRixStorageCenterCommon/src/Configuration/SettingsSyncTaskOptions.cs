using System;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class SettingsSyncTaskOptions : ServiceTaskOptionsBase
{
    /// <summary>
    /// These defaults hold unless IsEnabled or Period is assigned afterwards.
    /// </summary>
    public SettingsSyncTaskOptions()
    {
        // 1. Set default to true as this is mandatory and has no UI counterpart.
        IsEnabled = true;

        // 2. Set the period to 10 seconds.
        Period = TimeSpan.FromSeconds(10);
    }
}
