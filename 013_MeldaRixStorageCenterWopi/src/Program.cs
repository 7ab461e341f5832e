using System;
using System.IO;
using System.Web;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.DependencyInjection;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.StorageCenter.Wopi.Security;
using MeldaRix.Libraries.V6Compatibility;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using Microsoft.AspNetCore.Server.IIS;

namespace MeldaRix.StorageCenter.Wopi
{
    public class Program
    {
        // Pre-compute headers array once
        private static readonly string[] AllowHeaders = new[] 
        { 
            "Content-Type", "Authorization", "SF_FILE_ID", "SF_LOCK_ID", 
            "SF_SHARE_ID", "SF_STREAM_ID", "SKIP_SECURITY_SETTINGS_CHECK", 
            "UNLOCK", "WOPI_ACTION", "X-WOPI-ClientVersion", "X-WOPI-CorrelationID", 
            "X-WOPI-EcosystemOperation", "X-WOPI-FileExtensionFilterList", 
            "X-WOPI-Lock", "X-WOPI-MachineName", "X-WOPI-OldLock", "X-WOPI-Override", 
            "X-WOPI-OverwriteRelativeTarget", "X-WOPI-PerfTraceRequested", 
            "X-WOPI-Proof", "X-WOPI-ProofOld", "X-WOPI-RelativeTarget", "X-WOPI-RequestedName", 
            "X-WOPI-SessionContext", "X-WOPI-SessionId", "X-WOPI-Size", 
            "X-WOPI-SuggestedTarget", "X-WOPI-TimeStamp", "X-WOPI-WopiSrc", 
            "X-WOPI-HostNativeFileName", "X-WOPI-UrlType" 
        };

        public static void Main(string[] args)
        {
            var builder = WebApplication.CreateBuilder(args);
            
            // Add services
            builder.Services.AddCors();
            builder.Services.AddControllers();
            builder.Services.AddWopiServer();
            
            // Configure for Product Component
            builder.ConfigureForProductComponent(Product.V6.WopiServer);
            builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);
            
            // Configure Kestlrel for large uploads
            builder.Services.Configure<KestrelServerOptions>(options =>
            {
                // Enable synchronous IO
                options.AllowSynchronousIO = true;

                // Set the max request body size to 1GB (in bytes)
                options.Limits.MaxRequestBodySize = 1024L * 1024L * 1024L;
                // This caps the request line, URL and query included, at 4096 bytes. Longer
                // request lines are rejected.
                options.Limits.MaxRequestLineSize = 4096;
            });

            // Configure IIS for large uploads
            builder.Services.Configure<IISServerOptions>(options =>
            {
                // With synchronous IO disallowed, synchronous body reads throw under IIS, just as
                // under Kestrel.
                options.AllowSynchronousIO = true;
            });

            var app = builder.Build();

            // Set the service provider for accessing services statically (e.g., Utility constants)
            V6Config.SetServiceProvider(app.Services);
            
            app.UseExceptionHandler();
            app.UseCors(policy =>
            {
                var services = app.Services;
                var scOptions = services.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<MeldaRix.StorageCenter.Common.Configuration.StorageCenterOptions>>();
                var wopiOptions = services.GetRequiredService<Microsoft.Extensions.Options.IOptionsMonitor<MeldaRix.StorageCenter.Common.Configuration.WopiServerOptions>>();
                
                // The origin check runs per request and reads CurrentValue each time, so
                // trusted-domain changes apply without a restart. The preflight max age is read
                // once, when the policy is built.
                policy.SetIsOriginAllowed(origin => WopiCorsOriginPolicy.IsAllowedOrigin(origin, scOptions.CurrentValue.GetTrustedTLDsList(), wopiOptions.CurrentValue))
                      .WithMethods("GET","POST","PATCH","DELETE","OPTIONS")
                      .WithHeaders(AllowHeaders)
                      .AllowCredentials()
                      .SetPreflightMaxAge(scOptions.CurrentValue.PreflightMaxAge);
            });
            
            // Buffer the request body so later middleware can read it
            app.Use(async (context, next) =>
            {
                // Buffer the request body (small bodies in memory, larger ones in a temporary file)
                context.Request.EnableBuffering();
                // Reading the whole body up front fills the buffer before any later step runs. It
                // also makes the 1GB size limit apply here, and it stops early if the client
                // aborts.
                await context.Request.Body.CopyToAsync(Stream.Null, context.RequestAborted);
                // Rewind after draining, or later readers would see an empty body.
                context.Request.Body.Seek(0, SeekOrigin.Begin);
                await next(context);
            });
            
            app.UseAuthorization();
            app.MapControllers();
            app.Run();
        }
    }
    public class WebUtils
    {
        /// <summary>
        /// Method for removing a key/value pair from a query-string in a url.
        /// </summary>
        /// <param name="url">Url including the query-string</param>
        /// <param name="key">Name of the key to be removed including the value</param>
        /// <returns>A new url where the key/value pair is removed</returns>
        public static string RemoveQueryString(String url, string key)
        {

            // A null url yields an empty string, and an empty key returns url unchanged.
            if (string.IsNullOrEmpty(url) || string.IsNullOrEmpty(key))
            {
                return url ?? string.Empty;
            }

            // Throws for relative URLs, so url must be absolute.
            var uri = new Uri(url);
            var qscoll = HttpUtility.ParseQueryString(uri.Query);
            // Removes every value stored under key.
            qscoll.Remove(key);

            // UriBuilder would always append the url-encoded 
            // question mark *even* if there is no querystring to display.
            string returnUrl = uri.GetLeftPart(UriPartial.Path);
            return qscoll.Count > 0 ? string.Format("{0}?{1}", returnUrl, qscoll) : returnUrl;
        }
    }
}
