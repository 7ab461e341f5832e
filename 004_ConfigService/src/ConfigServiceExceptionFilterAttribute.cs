/*
 * Logs any exception that reaches this filter as an error entry; because it sets no response, the
 * framework's normal error handling still builds the reply.
 */
using Microsoft.Extensions.Logging;
using MeldaRix.Libraries.Logging;
using System.Web.Http.Filters;

namespace ConfigService
{
    public class ConfigServiceExceptionFilterAttribute : ExceptionFilterAttribute
    {
        private readonly ILogger<ConfigServiceExceptionFilterAttribute> _logger = new SzcLogger<ConfigServiceExceptionFilterAttribute>();

        public override void OnException(HttpActionExecutedContext context)
        {
            _logger.LogError(context.Exception, "ConfigServiceExceptionFilterAttribute Exception thrown");
        }
    }
}
