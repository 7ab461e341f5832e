/*
 * Builds and runs the web host for the check-in/check-out service. It registers controllers,
 * Windows Negotiate authentication, authorization and the service's own components, applies
 * product configuration, and adds a heartbeat background task. Once built, the host listens on
 * loopback and passes its service provider to static accessors before it maps controllers and
 * runs.
 */
using Microsoft.AspNetCore.Authentication.Negotiate;
using Microsoft.AspNetCore.Authorization;
using MeldaRix.Libraries.V6Compatibility;
using MeldaRix.StorageCenter.CheckInCheckOutService.Extensions;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;
using MeldaRix.StorageCenter.Web.Shared.Extensions;

namespace MeldaRix.StorageCenter.CheckInCheckOutService;

/// <summary>
/// Entry point for the app.
/// </summary>
public class Program
{
    /// <summary>
    /// Main program entry point.
    /// </summary>
    public static void Main(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);

        builder.Services.AddControllers();

        builder.Services.AddAuthentication(NegotiateDefaults.AuthenticationScheme).AddNegotiate();
        builder.Services.AddAuthorization(options =>
        {
            // Using the default policy as the fallback makes every endpoint that has no
            // authorization attribute require an authenticated user.
            options.FallbackPolicy = options.DefaultPolicy;
        });
        builder.Services.AddHttpContextAccessor();

        builder.Services.AddCheckInCheckOutService();

        builder.ConfigureForProductComponent(Product.V6.CicoService);
        builder.AddConfigurationForProductComponent(Product.V6.StorageCenter);

        builder.Services
            .AddServiceTaskImplementation<BackgroundWorkers.CicoHeartbeatServiceTask>()
            .ForComponent(Product.V6.CicoService.CicoHeartbeatServiceTask);

        var app = builder.Build();

        // use next port 
        app.Urls.Add("http://127.0.0.1:0");

        // This and the next call need the built provider, so they can only run after Build.
        app.Services.SetStorageCenterContextAccessor();

        V6Config.SetServiceProvider(app.Services);

        app.UseAuthorization();
        app.MapControllers();

        app.Run();
    }
}
