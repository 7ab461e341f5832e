/*
 * Registers a product component with the host: default services, worker services when it has
 * service tasks, its configuration, and for each service task a specification bound to its
 * options. When the task has an implementation type, a keyed scoped task is registered as well.
 * Both entry points record the component in ComponentRegistrationOptions. Implementations can also
 * be attached by hand through a fluent chain: AddServiceTaskImplementation<T>, then ForComponent,
 * then WithPeriod<T>.
 */
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.ServiceTask;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Infrastructure;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions;

public static partial class ProductComponentConfigurationExtensions
{
    public static IHostApplicationBuilder ConfigureForProductComponent(this IHostApplicationBuilder builder, ProductComponent component)
    {
        builder.AddDefaultServices(component);

        // Worker services are added only when the component declares service tasks, but the task
        // registration below runs either way.
        if (component.ContainsServiceTasks)
        {
            builder.AddWorkerServices(component);
        }

        builder.AddConfigurationForProductComponent(component);
        builder.Services.AddComponentServiceTasks(component);
        
        builder.Services.AddOptions<ComponentRegistrationOptions>()
            .Configure(c =>
            {
                // Calling this twice for one component registers two Configure delegates against
                // the same options instance, and the Contains check keeps the component listed
                // once.
                if (!c.Components.Contains(component))
                {
                    c.Components.Add(component);
                }
            });

        return builder;
    }

    public static IServiceCollection AddComponentServiceTasks(this IServiceCollection services, ProductComponent component)
    {
        foreach (var serviceTask in component.GetServiceTasks())
        {
            // The options type is the first configuration entry assignable to
            // ServiceTaskOptionsBase; First throws InvalidOperationException when no entry
            // matches.
            Type optsType = serviceTask.ConfigurationStorage!
                .First(x => x.Type.IsAssignableTo(typeof(ServiceTaskOptionsBase)))
                .Type;
            
            services.AddServiceTaskSpecification(optsType, serviceTask);

            Type? implType = serviceTask.GetImplementation();

            // Without an implementation type only the specification is registered, and running it
            // then needs a keyed IServiceTask added elsewhere, for example through
            // AddServiceTaskImplementation<T>().ForComponent(...).
            if (implType is not null)
            {
                ForComponentInt(new ServiceTaskImplBuilder(services, implType), serviceTask);
            }
        }

        services.AddOptions<ComponentRegistrationOptions>()
            .Configure(c =>
            {
                if (!c.Tasks.Contains(component))
                {
                    c.Tasks.Add(component);
                }
            });

        return services;
    }
    
    public static ServiceTaskImplBuilder AddServiceTaskImplementation<T>(this IServiceCollection services)
    {
        return new(services, typeof(T));
    }

    public static ServiceTaskImplPeriodBuilder ForComponent<T>(this ServiceTaskImplBuilder builder, T component)
        where T : ProductComponent, IProductServiceTask
    {
        return ForComponentInt(builder, component);
    }

    /// <summary>
    /// Shared by ForComponent and the loop above; the loop can pass any ProductComponent because
    /// the IProductServiceTask constraint sits only on the public entry point.
    /// </summary>
    private static ServiceTaskImplPeriodBuilder ForComponentInt<T>(this ServiceTaskImplBuilder builder, T component)
        where T : ProductComponent
    {
        var cd = component.ConfigurationStorage!
                .First(x => x.Type.IsAssignableTo(typeof(ServiceTaskOptionsBase)));

        builder.Services.AddScopedServiceTask(
            builder.ImplType,
            component,
            cd.Type,
            cd.SectionName
        );

        return new(builder.Services, component);
    }
    
    public record ServiceTaskImplBuilder(IServiceCollection Services,  Type ImplType);
    
    public record ServiceTaskImplPeriodBuilder(IServiceCollection Services, ProductComponent Component);

    public static IServiceCollection WithPeriod<T>(this ServiceTaskImplPeriodBuilder builder)
        where T : class, IServiceTaskPeriodEvaluator
    {
        // TryAdd keeps the first evaluator keyed to this id; the specification factory looks up
        // keyed evaluators only when it first builds a specification, so this may be registered
        // after AddComponentServiceTasks.
        builder.Services.TryAddKeyedSingleton<IServiceTaskPeriodEvaluator, T>(builder.Component.Id);
        return builder.Services;
    }
}
