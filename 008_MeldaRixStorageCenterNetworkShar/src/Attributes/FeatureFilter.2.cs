/*
 * Blocks an action with a 403 ODataException unless the connector features it declares are
 * switched on. The checks run in a fixed order: connector enabled, then read, then write, all from
 * NetworkShareConnectorOptions, then check-in/check-out through an ICicoUtility taken from the
 * request services. The first failing check throws, and the action never runs.
 */
using Microsoft.AspNetCore.Mvc.Filters;
using Microsoft.Extensions.DependencyInjection;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Cico;
using System.Net;

namespace MeldaRix.StorageCenter.NetworkShareConnector.Attributes;

public class FeatureFilter : ActionFilterAttribute
{
    private readonly bool _readFile;
    private readonly bool _writeFile;
    private readonly bool _lockFile;

    /// <summary>
    /// Each flag opts the action into one extra check. With all flags false, only the global
    /// enabled check applies.
    /// </summary>
    public FeatureFilter(bool readFile = false, bool writeFile = false, bool lockFile = false)
    {
        _readFile = readFile;
        _writeFile = writeFile;
        _lockFile = lockFile;
    }

    public override void OnActionExecuting(ActionExecutingContext actionContext)
    {
        var options = V6Config.Get<NetworkShareConnectorOptions>();
        if (!options.IsEnabled)
        {
            throw new ODataException(HttpStatusCode.Forbidden, "This functionality is disabled");
        }

        if (_readFile && !options.IsReadEnabled)
        {
            throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares is not read enabled.");
        }

        if (_writeFile && !options.IsWriteEnable)
        {
            throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares is not write enabled.");
        }

        // This is resolved on every request, even when the lock check is off.
        var cicoUtility = actionContext.HttpContext.RequestServices.GetService<ICicoUtility>()!;

        if (_lockFile && !cicoUtility.IsCICOEnabled())
        {
            throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Network File Shares features: CheckIn/Checkout are not enabled.");
        }

        base.OnActionExecuting(actionContext);
    }
}
