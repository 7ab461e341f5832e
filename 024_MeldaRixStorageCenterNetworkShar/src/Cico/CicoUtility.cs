/*
 * Supplies the lock-service endpoint and the enabled flag from configuration. The endpoint is
 * cached in a static field shared by all instances: GetCicoEndpoint loads it on first use, and the
 * refresh methods reload the writable configuration and overwrite the cache. IsCICOEnabled reads
 * the options afresh on every call.
 */
using Microsoft.Extensions.Logging;

using MeldaRix.Libraries.Logging;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;

using System;

namespace MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;

/// <summary>
/// The CicoUtility Class.
/// </summary>
public class CicoUtility : ICicoUtility
{
    static private string _cicoEndpoint;
    private readonly ILogger<CicoUtility> _logger;

    /// <summary>
    /// Initializes a new instance of the <see cref="CicoUtility"/> class.
    /// </summary>
    public CicoUtility() : this(new SzcLogger<CicoUtility>())
    {
    }

    public CicoUtility(ILogger<CicoUtility> logger)
    {
        _logger = logger ?? throw new ArgumentNullException(paramName: nameof(logger));
    }

    public string GetCicoEndpoint()
    {
        // A null or empty cache triggers a reload, so an endpoint that stays unset is read again
        // on each call.
        if (string.IsNullOrEmpty(_cicoEndpoint))
        {
            RefreshCicoEndpointFromRegistry();
        }
        return _cicoEndpoint;
    }

    public void RefreshCicoEndpointFromRegistry()
    {
        var config = V6Config.GetWritable<CicoServiceState>();
        // Reload forces a fresh read so that a changed value is picked up; a null Endpoint leaves
        // the cache null.
        config.Reload();

        _cicoEndpoint = config.Value.Endpoint?.ToString();
        _logger.LogInformation("Updated CICO Endpoint with the value: " + _cicoEndpoint);
    }

    /// <summary>
    /// Gets the endpoint from registry and saves it in class variable.
    /// </summary>
    /// <returns></returns>
    public bool RefreshCICOEndpoint(out string errorMessage)
    {
        _logger.LogDebug("RefreshCICOEndpoint - Enter");
        errorMessage = string.Empty;

        try
        {
            RefreshCicoEndpointFromRegistry();
            return true;
        }
        catch (Exception ex)
        {
            // Failures are reported through errorMessage and the return value instead of an
            // exception; on success errorMessage stays empty.
            errorMessage = ex.Message;
            _logger.LogError(ex, "RefreshCICOEndpoint failed: Unable to update cicoendpoint from registry.");
            return false;
        }
    }

    public bool IsCICOEnabled()
    {
        return V6Config.Get<CicoServiceOptions>().IsEnabled;
    }
}
