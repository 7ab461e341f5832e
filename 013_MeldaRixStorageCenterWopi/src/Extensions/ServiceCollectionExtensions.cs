/*
 * Registers the WOPI server's services in one call: problem-details responses and a global
 * exception handler, then the action filter, configuration and discovery service per request
 * scope, plus one operation context service shared by the whole application.
 */
using Microsoft.Extensions.DependencyInjection;

namespace MeldaRix.StorageCenter.Wopi.Extensions
{
    public static class ServiceCollectionExtensions
    {
        public static IServiceCollection AddWopiServer(this IServiceCollection services)
        {
            services.AddProblemDetails();
            services.AddExceptionHandler<Middleware.GlobalExceptionHandler>();

            services.AddScoped<WopiActionFilter>();
            services.AddScoped<Configuration.IWopiConfig, Configuration.WopiConfig>();
            services.AddSingleton<Context.IOperationContextService, Context.OperationContextService>();
            services.AddScoped<Operations.IWopiDiscoveryService, Operations.WopiDiscoveryService>();

            return services;
        }
    }
}
