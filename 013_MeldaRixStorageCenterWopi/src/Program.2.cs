/*
 * Builds and runs the WOPI web host. It registers controllers, CORS and the WOPI services, loads
 * product configuration, raises the Kestrel limits and allows synchronous I/O on both Kestrel and
 * IIS. It then wires a fixed middleware order: exception handler, CORS, a step that buffers the
 * whole request body in memory, authorization, and finally the mapped controllers. CORS origins
 * are checked against the trusted domain list in StorageCenterOptions, which is read on every
 * check.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Product;
using MeldaRix.StorageCenter.Wopi.Extensions;
using MeldaRix.Libraries.V6Compatibility;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Options;
using Microsoft.AspNetCore.Builder;
using Microsoft.AspNetCore.Hosting;
using Microsoft.AspNetCore.Http.Features;
using Microsoft.AspNetCore.Server.IIS;
using Microsoft.AspNetCore.Server.Kestrel.Core;
using System.Diagnostics.CodeAnalysis;

namespace MeldaRix.StorageCenter.Wopi;

[ExcludeFromCodeCoverage]
public class Program
{
    /// <summary>
    /// Request headers the CORS policy lets browsers send. A preflight asking for a header not in
    /// this list is not granted it, so any new custom header a browser client sends must be added
    /// here.
    /// </summary>
    private static readonly string[] AllowHeaders = { "Content-Type", "Authorization", "SF_FILE_ID", "SF_LOCK_ID", "SF_SHARE_ID", "SF_STREAM_ID", "SKIP_SECURITY_SETTINGS_CHECK", "UNLOCK", "WOPI_ACTION", "X-WOPI-ClientVersion", "X-WOPI-CorrelationID", "X-WOPI-EcosystemOperation", "X-WOPI-FileExtensionFilterList", "X-WOPI-Lock", "X-WOPI-MachineName", "X-WOPI-OldLock", "X-WOPI-Override", "X-WOPI-OverwriteRelativeTarget", "X-WOPI-PerfTraceRequested", "X-WOPI-Proof", "X-WOPI-ProofOld", "X-WOPI-RelativeTarget", "X-WOPI-RequestedName", "X-WOPI-SessionContext", "X-WOPI-SessionId", "X-WOPI-Size", "X-WOPI-SuggestedTarget", "X-WOPI-TimeStamp", "X-WOPI-WopiSrc", "X-WOPI-HostNativeFileName", "X-WOPI-UrlType" };

    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        // Register services needed for cors.options and CORS policy configuration
        builder.Services.AddCors();

        builder.Services.AddControllers();
        // Registering services in ServiceCollectionExtensions.cs
        builder.Services.AddWopiServer();

        builder.ConfigureForProductComponent((ProductComponent)V6.WopiServer);

        builder.AddConfigurationForProductComponent((ProductComponent)V6.StorageCenter);

        builder.Services.Configure<KestrelServerOptions>(
                        options =>
                        {
                            // SYNC_IO
                            // This was added to allow synchronous IO operations to read large request payloads (up to max size allowed by .net for an array). Please note that 
                            // Synchronous Read call has to be avoided as much as possible due to potential threadpool starvation issues. As such, this setting has to be avoided.
                            options.AllowSynchronousIO = true;
                            options.Limits.MaxRequestBodySize = 1024 * 1024 * 1024; // 1 GB request body limit
                            // Caps the request line (method, URL with query string, version) at 4
                            // * 1024 = 4096 bytes. Kestrel rejects longer lines before they reach
                            // the app, so tokens passed in the query count against this limit.
                            options.Limits.MaxRequestLineSize = 4 * 1024;
                        });

        // Configure IIS server options to allow synchronous read operations
        builder.Services.Configure<IISServerOptions>(options =>
        {
            options.AllowSynchronousIO = true;
        });

        // Everything on builder.Services must be registered before Build. The built provider is
        // then handed to V6Config, so V6 configuration access works only after this point.
        var app = builder.Build();

        // Set the service provider for V6 configuration access
        V6Config.SetServiceProvider(app.Services);

        // Configure the HTTP request pipeline.
        app.UseExceptionHandler();

        // CORS runs before the body-buffering step, so preflight OPTIONS requests are answered
        // here and their bodies are never read.
        app.UseCors(policy =>
        {
            // Resolved once, when the policy is built. The origin check reads CurrentValue on each
            // call, so trusted-domain edits apply without a restart, but the preflight max age is
            // fixed at startup.
            var scOptions = app.Services.GetRequiredService<IOptionsMonitor<StorageCenterOptions>>();
            policy.SetIsOriginAllowed(origin =>
            {
                var TrustedTLDs = scOptions.CurrentValue.GetTrustedTLDsList();
                var normalizedOrigin = origin?.ToLowerInvariant().TrimEnd('/');
                if (string.IsNullOrWhiteSpace(normalizedOrigin) || !Uri.TryCreate(normalizedOrigin, UriKind.Absolute, out var originUri))
                {
                    return false;
                }
                var host = originUri.Host;
                return TrustedTLDs.Any(x =>
                {
                    var domain = x.ToLowerInvariant().TrimStart('.');
                    // An entry ".example.com" becomes "example.com" and matches "example.com" or
                    // any subdomain such as "app.example.com". It does not match "myexample.com",
                    // because the suffix includes the leading dot. Empty entries never match.
                    return domain.Length > 0 && (host == domain || host.EndsWith("." + domain));
                });
            })
               .WithMethods("GET", "POST", "PATCH", "DELETE", "OPTIONS")
               .WithHeaders(AllowHeaders)
               .AllowCredentials()
               .SetPreflightMaxAge(scOptions.CurrentValue.PreflightMaxAge);
        });

        // Copies the entire request body into a MemoryStream and puts it in place of the original
        // body, so downstream code can read it from the start and read it again. The stream is
        // disposed together with the response.
        app.Use(async (context, next) =>
        {
            var memoryStream = new MemoryStream();
            await context.Request.Body.CopyToAsync(memoryStream);
            // CopyToAsync leaves the position at the end of the stream. Without rewinding,
            // controllers would read an empty body.
            memoryStream.Seek(0, SeekOrigin.Begin);
            context.Request.Body = memoryStream;
            context.Response.RegisterForDispose(memoryStream);
            await next(context);
        });

        app.UseAuthorization();
        app.MapControllers();
        app.Run();
    }
}
