/*
 * Sets up and runs the network share connector web host. It registers MVC with Newtonsoft JSON
 * settings, caching, localization and the connector's CIFS services, then loads configuration for
 * this component and two others. It then builds the request pipeline in a fixed order: exception
 * handler, CORS, method override, localization, body buffering, connector session and root,
 * authentication, authorization, and controllers. The exception handler turns failures into
 * OData-style JSON errors serialized with the same settings as the controllers. It can reread the
 * request body for logging because the buffering middleware has already made the body seekable.
 */
#nullable enable
using AutoMapper;
using Microsoft.AspNetCore.Diagnostics;
using Microsoft.AspNetCore.Http.Extensions;
using Microsoft.Extensions.Options;
using MeldaRix.Api.Models;
using MeldaRix.Libraries.RemoteStorage;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Connector.Web.Shared.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Extensions;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Mappers;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Resources;
using MeldaRix.StorageCenter.NetworkShareConnector.BusinessLogic.Util;
using MeldaRix.StorageCenter.NetworkShareConnector.Extensions;
using MeldaRix.StorageCenter.NetworkShareConnector.Middleware;
using MeldaRix.StorageCenter.NetworkShareConnector.Models;
using MeldaRix.StorageCenter.Web.Shared.Extensions;
using System.Net;
using System.Security;
using System.Security.Cryptography;

namespace MeldaRix.StorageCenter.NetworkShareConnector;

/// <summary>
/// Defines the <see cref="Program" />.
/// </summary>
public static class Program
{
    /// <summary>
    /// The Main.
    /// </summary>
    /// <param name="args">The  args<see cref="string[]"/>.</param>
    public static void Main(string[] args)
    {
        WebApplicationBuilder builder = WebApplication.CreateBuilder(args);

        CorsServiceCollectionExtensions.AddCors(builder.Services);
        NewtonsoftJsonMvcBuilderExtensions.AddNewtonsoftJson(
            MvcServiceCollectionExtensions.AddControllers(
                builder.Services,
                options =>
                {
                    // SaveConnectorRootsFilter is registered globally, so it runs around every
                    // controller action mapped at the end of Main.
                    options.Filters.Add<SaveConnectorRootsFilter>();
                }),
            options =>
            {
                // Replace makes deserialization assign fresh objects and collections instead of
                // adding to ones a constructor already created.
                options.SerializerSettings.ObjectCreationHandling = Newtonsoft.Json.ObjectCreationHandling.Replace;
                // Unknown JSON properties in request bodies are skipped rather than rejected.
                options.SerializerSettings.MissingMemberHandling = Newtonsoft.Json.MissingMemberHandling.Ignore;
                // Null properties are left out of responses, and JSON nulls are not assigned on
                // input.
                options.SerializerSettings.NullValueHandling = Newtonsoft.Json.NullValueHandling.Ignore;
                // Reading JSON nested deeper than 10 levels throws, which limits how deep a
                // request body can go.
                options.SerializerSettings.MaxDepth = 10;
                // DefaultNamingStrategy keeps property names exactly as declared in C#, with no
                // camelCasing.
                options.SerializerSettings.ContractResolver = new Newtonsoft.Json.Serialization.DefaultContractResolver()
                {
                    NamingStrategy = new Newtonsoft.Json.Serialization.DefaultNamingStrategy()
                };
                options.SerializerSettings.Converters.Add(new MeldaRix.Api.Models.ODataConverter());
                options.SerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.StringEnumConverter());
                // AdjustToUniversal converts parsed dates to UTC, so local offsets in incoming ISO
                // strings are normalized.
                options.SerializerSettings.Converters.Add(new Newtonsoft.Json.Converters.IsoDateTimeConverter()
                {
                    DateTimeStyles = System.Globalization.DateTimeStyles.AdjustToUniversal
                });
            });

        LocalizationServiceCollectionExtensions.AddLocalization(builder.Services);
        MemoryCacheServiceCollectionExtensions.AddMemoryCache(builder.Services);
        builder.Services.AddCifsAuthentication();
        HttpServiceCollectionExtensions.AddHttpContextAccessor(builder.Services);
        builder.Services.AddCifsConnector();
        builder.Services.AddCifsConnectorBusinessLogic();
        // Configuration for this component is set up first, and the StorageCenter and CicoService
        // configuration is then added on top of it.
        builder.ConfigureForProductComponent(Product.V6.NetworkShareConnector);
        builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);
        builder.AddConfigurationForProductComponent(Product.V6.CicoService);

        WebApplication app = builder.Build();
        // This runs after Build because it needs the built root service provider.
        app.Services.SetStorageCenterContextAccessor();

        MeldaRix.Libraries.V6Compatibility.V6Config.SetServiceProvider(app.Services);

        ExceptionHandlerExtensions.UseExceptionHandler(app, appBuilder =>
        {
            RunExtensions.Run(appBuilder, async context =>
            {
                // The exception handler middleware stores the exception it caught in this feature;
                // the feature is absent when no exception was recorded.
                IExceptionHandlerPathFeature? exceptionHandlerPathFeature = context.Features.Get<IExceptionHandlerPathFeature>();
                Exception? exception = exceptionHandlerPathFeature?.Error;
                // The null-forgiving operator assumes a logger is always registered, which the
                // default host builder provides.
                Microsoft.Extensions.Logging.ILogger<IExceptionHandlerPathFeature> logger = ServiceProviderServiceExtensions.GetService<Microsoft.Extensions.Logging.ILogger<IExceptionHandlerPathFeature>>(context.RequestServices)!;
                if (exception != null) { logger.LogError(exception, "Request " + UriHelper.GetEncodedPathAndQuery(context.Request)); }

                // Once the response has started, its status and headers can no longer change, so
                // the error is only logged.
                if (context.Response.HasStarted)
                    return;

                // obtain handler to serialize the response in the same way as the MVC controllers.
                IOptions<Microsoft.AspNetCore.Mvc.MvcNewtonsoftJsonOptions>? jsonOptions = ServiceProviderServiceExtensions.GetService<Microsoft.Extensions.Options.IOptions<Microsoft.AspNetCore.Mvc.MvcNewtonsoftJsonOptions>>(context.RequestServices);
                Newtonsoft.Json.JsonSerializerSettings? jsonSettings = jsonOptions?.Value?.SerializerSettings;

                if (exception != null)
                {
                    // odata exception
                    if (exception is MeldaRix.Api.Models.ODataException odataEx)
                    {
                        // A Forbidden error is reported as NotFound with a generic message, so a
                        // caller sees the same answer whether a resource is missing or off-limits.
                        if (odataEx.code == HttpStatusCode.Forbidden || odataEx.code == HttpStatusCode.NotFound)
                        {
                            odataEx.code = HttpStatusCode.NotFound;
                            odataEx.message.value = "Resource Not Found OR Invalid Request";
                        }

                        context.Response.StatusCode = (int)odataEx.code;
                        context.Response.Headers.ContentType = "application/json";
                        await context.Response.WriteAsync(Newtonsoft.Json.JsonConvert.SerializeObject(odataEx, jsonSettings!));
                    }
                    // known CIFS library exceptions
                    else if (exception is FileNotFoundException ||
                            exception is DriveNotFoundException ||
                            exception is DirectoryNotFoundException ||
                            exception is SecurityException ||
                            exception is CryptographicUnexpectedOperationException ||
                            exception is CryptographicException)
                    {
                        // File-system, security and cryptography exceptions are all reported as a
                        // 404 with the same generic message as the OData case above.
                        MeldaRix.Api.Models.ODataException ex = new(HttpStatusCode.NotFound,
                                                                    message: "Resource Not Found OR Invalid Request", null, default);
                        context.Response.StatusCode = (int)ex.code;
                        context.Response.Headers.ContentType = "application/json";
                        await context.Response.WriteAsync(Newtonsoft.Json.JsonConvert.SerializeObject(ex, jsonSettings!));
                    }
                    // unknown exception
                    else
                    {
                        // Any other exception becomes a 500 with a generic message, so internal
                        // details do not reach the client outside development.
                        MeldaRix.Api.Models.ODataException ex = new(HttpStatusCode.InternalServerError,
                                                                    message: "An error occurred. Please try again.", null, default);
                        context.Response.StatusCode = (int)ex.code;
                        context.Response.Headers.ContentType = "application/json";
                        await context.Response.WriteAsync(Newtonsoft.Json.JsonConvert.SerializeObject(ex, jsonSettings!));
                    }
                }
                else
                    return;

                // log the request body in case of error
                string? contentType = context.Request.Headers["Content-Type"].FirstOrDefault();
                // The match is exact, so a header such as "application/json; charset=utf-8" does
                // not match and the body is not logged.
                if (contentType != null && contentType == "application/json")
                {
                    // This relies on the body being the seekable stream installed by the
                    // buffering middleware; the cast assumes the body fits in an int.
                    int bodyLength = (int)context.Request.Body.Length;
                    byte[] content = new byte[bodyLength];
                    context.Request.Body.Seek(0, SeekOrigin.Begin);
                    context.Request.Body.Read(content, 0, bodyLength);
                    string body = System.Text.Encoding.UTF8.GetString(content);
                    logger.LogError("Content: " + body);
                }

                // In development, the exception text is appended after the JSON error, so the body
                // is no longer valid JSON.
                if (HostEnvironmentEnvExtensions.IsDevelopment(app.Environment))
                {
                    //Developer mode
                    await context.Response.WriteAsync(Environment.NewLine + Environment.NewLine + "Dev diagnostics:" + Environment.NewLine);
                    await context.Response.WriteAsync(exception!.ToString());
                }

                // Completing the response here ends the request after the error body has been
                // written.
                await context.Response.CompleteAsync();
            });
        });

        // The policy builder runs once, when UseCors is called. PreflightMaxAge is read only at
        // startup, while the origin check reads the trusted list from CurrentValue on every
        // request, so changes to that list apply without a restart.
        CorsMiddlewareExtensions.UseCors(app, policy =>
        {
            IOptionsMonitor<StorageCenterOptions> scOptions = app.Services.GetRequiredService<IOptionsMonitor<StorageCenterOptions>>();
            _ = policy.SetIsOriginAllowed(origin =>
            {
                List<string> tldAllowList = scOptions.CurrentValue.GetTrustedTLDsList();
                string? normalizedOrigin = origin?.ToLowerInvariant().TrimEnd('/');
                return !string.IsNullOrWhiteSpace(normalizedOrigin) && tldAllowList.Any(x => normalizedOrigin.EndsWith(x));
            })
            .WithMethods("GET", "POST", "PATCH", "DELETE", "OPTIONS", "HEAD")
            .WithHeaders("Content-Type", "X-HTTP-Method-Override", "X-SF-App")
            .AllowCredentials()
            .SetPreflightMaxAge(scOptions.CurrentValue.PreflightMaxAge);
        });

        // This can be used in conjunction with backwards compatibility to 
        // accept CIFS v6 POST requests as PATCH requests
        app.UseMethodOverride();

        // Request localization using the Accept-Language header
        ApplicationBuilderExtensions.UseRequestLocalization(app, options =>
        {
            List<System.Globalization.CultureInfo> supportedCultures =
            [
                new("de"),
                new("es"),
                new("fr"),
                new("ja"),
                new("ko"),
                new("nl"),
                new("pt-BR"),
                new("en"),
                new("zh-CN"),
                new("ru")
            ];

            // Requests whose culture cannot be resolved from the providers fall back to en-US.
            options.DefaultRequestCulture = new("en-US");
            options.SupportedCultures = supportedCultures;

            // Prioritize Accept-Language header over cookies from browsers
            // This is necessary since culture cookies might interfere with other services
            options.RequestCultureProviders.Insert(0, new Microsoft.AspNetCore.Localization.AcceptLanguageHeaderRequestCultureProvider());
        });

        // Enables buffering of the request body so later code, including the exception
        // handler, can seek and reread it.
        app.Use(async (context, next) =>
        {
            // REM: Body is buffered as it is read; larger bodies spill to a temporary file
            // instead of memory, and the buffer is disposed by .NET when the response completes.
            // It is read through once here so that its Length is the whole body for later code.
            context.Request.EnableBuffering();
            // Reading the whole body to Stream.Null here means the buffer has seen every byte, so
            // the exception handler can take Body.Length as the full size.
            await context.Request.Body.CopyToAsync(Stream.Null);
            // The stream is rewound so model binding and later middleware read the body from its
            // start.
            context.Request.Body.Seek(0, SeekOrigin.Begin);

            await next(context);
        });

        // Middleware runs in registration order, so the session and root middleware see each
        // request before authentication does.
        ConnectorSessionExtensions.UseConnectorSession(app);
        ConnectorRootMiddlewareExtensions.UseConnectorRoot(app);

        // Authentication must come before authorization so the user identity exists when
        // authorization policies are checked.
        AuthAppBuilderExtensions.UseAuthentication(app);
        AuthorizationAppBuilderExtensions.UseAuthorization(app);

        ControllerEndpointRouteBuilderExtensions.MapControllers(app);

        // Run blocks until the host shuts down.
        app.Run();
    }
}
