using System.Net;
using System.Web.Http.Controllers;
using System.Web.Http.Filters;
using MeldaRix.Api.Models;
using DocumentumConnector.Util;

namespace DocumentumConnector
{
    /// <summary>
    /// Lets an action run only when the connector is read enabled (web.config "ReadEnabled" = "1").
    /// </summary>
    public class ReadEnabled : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (Configuration.Get("ReadEnabled") != "1")
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Documentum is not read enabled.");
            }
            base.OnActionExecuting(actionContext);
        }
    }

    /// <summary>
    /// Lets an action run only when the connector is write enabled (web.config "WriteEnabled" = "1").
    /// </summary>
    public class WriteEnabled : ActionFilterAttribute
    {
        public override void OnActionExecuting(HttpActionContext actionContext)
        {
            if (Configuration.Get("WriteEnabled") != "1")
            {
                throw new ODataException(HttpStatusCode.Forbidden, "StorageZone Connector for Documentum is not write enabled.");
            }
            base.OnActionExecuting(actionContext);
        }
    }
}
