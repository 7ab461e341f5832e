/*
 * Holds the Cico service settings. Each one has an init-only property and a matching Set method,
 * and both write the same backing field, so a value can be given at construction or replaced
 * later. The flag and timestamp setters take raw strings and parse them, which lets text values be
 * applied directly.
 */
using System;
using MeldaRix.StorageCenter.Common.Utilities;

namespace MeldaRix.StorageCenter.Common.Configuration;

public class CicoServiceOptions : ComponentOptionsBase
{
    private string? _tempData4;
    private bool _isEnabled;
    private string? _serviceAccountUserName;
    private string? _serviceAccountDomain;
    private DateTime? _configurationChangeTimestamp;

    public bool IsEnabled
    {
        get => _isEnabled;
        init => _isEnabled = value;
    }

    public string? ServiceAccountUserName
    {
        get => _serviceAccountUserName;
        init => _serviceAccountUserName = value;
    }

    public string? ServiceAccountDomain
    {
        get => _serviceAccountDomain;
        init => _serviceAccountDomain = value;
    }

    public string? TempData4
    {
        get => _tempData4;
        init => _tempData4 = value;
    }

    public DateTime? ConfigurationChangeTimestamp
    {
        get => _configurationChangeTimestamp;
        init => _configurationChangeTimestamp = value;
    }

    public VoidCallResult SetIsEnabled(string isEnabled)
    {
        // Only text that bool.TryParse reads as true turns the flag on: "True" enables it, while
        // "yes", "1", null or "false" all store false.
        return _isEnabled = bool.TryParse(isEnabled, out bool result) && result;
    }

    public VoidCallResult SetServiceAccountUserName(string? userName) => _serviceAccountUserName = userName;

    public VoidCallResult SetServiceAccountDomain(string? domain) => _serviceAccountDomain = domain;

    /// <summary>
    /// Parses with the current culture; null, empty or unparseable text sets the timestamp to null
    /// rather than keeping the old value.
    /// </summary>
    public VoidCallResult SetConfigurationChangeTimestamp(string? value) =>
        _configurationChangeTimestamp = DateTime.TryParse(value, out var result) ? result : null;

    public VoidCallResult SetTempData4(string? value) => _tempData4 = value;
}
