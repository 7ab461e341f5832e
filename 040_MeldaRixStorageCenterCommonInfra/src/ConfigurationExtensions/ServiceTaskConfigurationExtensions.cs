/*
 * Registers service tasks in dependency injection under a string key: the implementation as a
 * keyed scoped IServiceTask with bound options, and a singleton IServiceTaskSpecification. That
 * specification pairs the options monitor, the change tracker and a period evaluator with a
 * delegate that runs the task in a fresh scope.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.ChangeTracking;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using Microsoft.Extensions.Primitives;
using System.Threading.Tasks;
using System.Threading;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

public static class ServiceTaskConfigurationExtensions
{
    public static IServiceCollection AddScopedServiceTask<T>(
        this IServiceCollection services,
        string serviceName,
        string sectionName)
        where T : class, IServiceTask
    {
        // TryAdd means the first implementation registered for a name wins; later ones for the
        // same name are ignored.
        services.TryAddKeyedScoped<IServiceTask, T>(serviceName);
        services.AddOptions(typeof(ServiceTaskOptionsBase), sectionName, serviceName);

        return services;
    }

    public static IServiceCollection AddScopedServiceTask(
        this IServiceCollection services,
        Type implType,
        string serviceName,
        Type optsType,
        string sectionName)
    {
        services.TryAddKeyedScoped(typeof(IServiceTask), serviceName, implType);
        services.AddOptions(optsType, sectionName, serviceName);

        services.AddOptionsValidator(optsType, serviceName);
        
        return services;
    }

    public static IServiceCollection AddServiceTaskSpecification(this IServiceCollection services, Type optsType, string serviceName)
    {
        // The options type is known only at run time, so the closed monitor type is built by
        // reflection; the cast below works because IOptionsMonitor is covariant in its options
        // type.
        Type optsMonInt = typeof(IOptionsMonitor<>).MakeGenericType(optsType);

        // AddSingleton rather than TryAdd, so each call adds another specification; the factory
        // runs on first resolution, after every keyed evaluator has been registered.
        services.AddSingleton<IServiceTaskSpecification, ServiceTaskSpecification>(sp => 
            ActivatorUtilities.CreateInstance<ServiceTaskSpecification>(
                sp,
                serviceName,
                (IOptionsMonitor<ServiceTaskOptionsBase>)sp.GetRequiredService(optsMonInt),
                sp.GetRequiredService<ILogger<ServiceTaskSpecification>>(),
                sp.GetRequiredService<IConfigurationChangeTracker>(),
                ScopedServiceTaskFactory(serviceName, sp),
                sp.GetKeyedService<IServiceTaskPeriodEvaluator>(serviceName) ?? new DefaultServiceTaskPeriodEvaluator()
            )
        );
        return services;
    }

    private static Func<CancellationToken, Task> ScopedServiceTaskFactory(string name, IServiceProvider sp)
    {
        return async ct =>
        {
            // Each run gets its own scope, disposed after Execute completes, so the scoped task
            // and its dependencies are not shared between runs.
            using var scope = sp.GetRequiredService<IServiceScopeFactory>().CreateScope();
            var task = scope.ServiceProvider.GetRequiredKeyedService<IServiceTask>(name);
            await task.Execute(ct);
        };
    }
}
