using System.Net.Http;
using Microsoft.AspNetCore.Mvc.Formatters;

namespace MeldaRix.StorageCenter.Web.Configuration.Infrastructure
{
    /// <summary>
    /// The API actions return HttpResponseMessage, as their Web API 2 originals did. ASP.NET Core
    /// would serialize the message object itself with status 200; this writes it as the response:
    /// its status code, headers and content.
    /// </summary>
    public class HttpResponseMessageOutputFormatter : IOutputFormatter
    {
        public bool CanWriteResult(OutputFormatterCanWriteContext context)
        {
            return context.Object is HttpResponseMessage;
        }

        public async Task WriteAsync(OutputFormatterWriteContext context)
        {
            var message = (HttpResponseMessage)context.Object!;
            var response = context.HttpContext.Response;
            response.StatusCode = (int)message.StatusCode;
            foreach (var header in message.Headers)
            {
                response.Headers[header.Key] = header.Value.ToArray();
            }
            if (message.Content != null)
            {
                foreach (var header in message.Content.Headers)
                {
                    response.Headers[header.Key] = header.Value.ToArray();
                }
                await message.Content.CopyToAsync(response.Body);
            }
        }
    }
}
