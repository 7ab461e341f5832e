/*
 * Two action filters gate controller actions on the SharePoint connector options read through
 * V6Config. ReadEnabled needs IsEnabled and IsReadEnabled; WriteEnabled needs IsEnabled and
 * IsWriteEnable. The master switch is checked first, so a disabled connector reports "not enabled"
 * even when the read or write flag is also off. Every failed check throws ODataException with 403
 * before the action runs.
 */
using System.Net;
using System.Net.Http;
using System.Web.Http.Filters;
using MeldaRix.Api.Models;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.Libraries.V6Compatibility;

namespace SharePointConnector
{
    /// <summary>
    /// Read enabled action filter
    /// </summary>
    public class ReadEnabled : ActionFilterAttribute
    {
        /// <summary>
        /// The options are fetched separately for each flag checked.
        /// </summary>
        public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (V6Config.Get<SharePointConnectorOptions>().IsEnabled)
            {
                if (V6Config.Get<SharePointConnectorOptions>().IsReadEnabled)
                {
                    // The base call and return are the only path that lets the action execute.
                    base.OnActionExecuting(actionContext);
                    return;
                }
                else
                {
                    throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for SharePoint is not read enabled.");
                }
            }
            else
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for SharePoint not enabled.");
            }
        }
    }

    /// <summary>
    /// Write enabled action filter
    /// </summary>
    public class WriteEnabled : ActionFilterAttribute
    {
        public override void OnActionExecuting(System.Web.Http.Controllers.HttpActionContext actionContext)
        {
            if (V6Config.Get<SharePointConnectorOptions>().IsEnabled)
            {
                // Same order as ReadEnabled, so a connector that is enabled but not write-enabled
                // gets the write-specific message.
                if (V6Config.Get<SharePointConnectorOptions>().IsWriteEnable)
                {
                    base.OnActionExecuting(actionContext);
                    return;
                }
                else
                {
                    throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for SharePoint is not write enabled.");
                }
            }
            else
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for SharePoint not enabled.");
            }
        }
    }
}
