/*
 * Wires component options into dependency injection without generic type arguments, using
 * reflection to close the Options library's binding, change-token, validation and writable-options
 * types over each storage item's type. Every factory resolves the owning configuration,
 * IOptionsManager for options types and IStateManager for state types, only when the service is
 * first built, so the managers registered by AddConfigurationManagers must be present by then.
 * AddComponentOptions ties these together for each storage item.
 */
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.DependencyInjection.Extensions;
using Microsoft.Extensions.Logging;
using Microsoft.Extensions.Options;
using MeldaRix.StorageCenter.Common.Configuration;
using MeldaRix.StorageCenter.Common.Extensions;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration;
using MeldaRix.StorageCenter.Common.Infrastructure.Configuration.WritableOptions;

namespace MeldaRix.StorageCenter.Common.Infrastructure.ConfigurationExtensions
{
    public static class ServicesConfigurationExtensions
    {
        public static IServiceCollection AddConfigurationManagers(
            this IServiceCollection services,
            IOptionsManager optionsManager,
            IStateManager stateManager)
        {
            // The caller's instances are returned as they are, so every resolution gets the same
            // object built before the container.
            services
                .AddSingleton<IOptionsManager>(x => optionsManager)
                .AddSingleton<IStateManager>(sp => stateManager);

            return services;
        }

        public static IServiceCollection AddComponentOptions(this IServiceCollection services, ProductComponent component)
        {
            // For each storage item: bind the type to its section, validate it with data
            // annotations, and register a writable wrapper over its file.
            foreach (var (type, filePath, sectionName) in component.ConfigurationStorage)
            {
                services.AddOptions(type, sectionName);
                services.AddOptionsValidator(type);
                services.AddWritableOptions(type, filePath, sectionName);

                services
                    .AddOptions<ComponentRegistrationOptions>()
                    .Configure<IServiceProvider>((c, sp) =>
                    {
                        // Keyed by type, so two storage items with the same type keep only the
                        // last delegate. The delegate reads the current value of the options
                        // monitor for the type, which runs its validators.
                        c.OptionValidators[type] = () =>
                        {
                            var monitorType = typeof(IOptionsMonitor<>).MakeGenericType(type);
                            var monitor = sp.GetRequiredService(monitorType);
                            monitorType.GetProperty("CurrentValue")!.GetValue(monitor);
                        };
                    });
            }

            // Appended once per call, so registering the same component twice lists it twice.
            services.AddOptions<ComponentRegistrationOptions>().Configure(c =>
            {
                c.Options.Add(component);
            });

            return services;
        }

        public static IServiceCollection AddWritableOptions(
            this IServiceCollection services,
            Type type,
            string containerPath,
            string sectionName)
        {
            services.AddOptions(type, sectionName);

            var optsType = typeof(WritableOptions<>).MakeGenericType(type);

            // The closed IWritableOptions<type> interface, found from the implementation so it
            // need not be built by hand.
            var iwoType = optsType.GetInterfaces().First(x => x.IsGenericType && x.GetGenericTypeDefinition() == typeof(IWritableOptions<>));
            var optsMonInt = typeof(IOptionsMonitor<>).MakeGenericType(type);

            // The log category is the options type itself.
            var loggerType = typeof(ILogger<>).MakeGenericType(type);

            // TryAdd keeps the first registration, so a later call for the same type with another
            // path or section is ignored; transient means each resolution builds a fresh instance
            // with its own Value copy and empty change queue.
            services.TryAddTransient(
                                    iwoType,
                                    sp =>
                                    {
                                        var logger = sp.GetRequiredService(loggerType);
                                        var opts = sp.GetRequiredService(optsMonInt);

                                        // The owning manager must also be an IConfigurationRoot,
                                        // since writes call Reload on it.
                                        var cfg = (IConfigurationRoot)sp.GetRequiredService(GetOwningManager(type));

                                        return Activator.CreateInstance(optsType, logger, opts, cfg, containerPath, sectionName) ??
                                                    throw new TypeInitializationException(optsType.FullName, null);
                                    });

            return services;
        }

        /// <summary>
        /// Reproduces what the generic options configuration helpers register: a binder that fills
        /// the named options from the manager's section, and a change-token source so
        /// IOptionsMonitor picks up reloads.
        /// </summary>
        public static IServiceCollection AddOptions(this IServiceCollection services, Type type, string sectionName, string? name = default)
        {
            services.AddOptions();

            var optsName = name ?? Microsoft.Extensions.Options.Options.DefaultName;

            var configType = typeof(NamedConfigureFromConfigurationOptions<>).MakeGenericType(type);
            
            var ciType = configType.GetInterfaces().First(x => x.GetGenericTypeDefinition() == typeof(IConfigureOptions<>));
            services.AddSingleton(ciType, sp =>
            {
                IConfiguration configuration = (IConfiguration)sp.GetRequiredService(GetOwningManager(type));

                // When HasValue rejects the name, the whole manager configuration is bound rather
                // than a section.
                if (sectionName.HasValue())
                    configuration = configuration.GetSection(sectionName);

                return Activator.CreateInstance(configType, optsName, configuration) ?? 
                                    throw new TypeInitializationException(configType.FullName, null);
            });

            var tokenType = typeof(ConfigurationChangeTokenSource<>).MakeGenericType(type);
            
            var icsType = tokenType.GetInterfaces().First(x => x.GetGenericTypeDefinition() == typeof(IOptionsChangeTokenSource<>));
            services.AddSingleton(icsType, sp =>
            {
                IConfiguration configuration = (IConfiguration)sp.GetRequiredService(GetOwningManager(type));

                if (sectionName.HasValue())
                    configuration = configuration.GetSection(sectionName);

                return Activator.CreateInstance(tokenType, optsName, configuration) ?? 
                                    throw new TypeInitializationException(tokenType.FullName, null);
            });

            return services;
        }

        public static IServiceCollection AddOptionsValidator(this IServiceCollection services, Type type, string? name = default)
        {
            var validatorInterType = typeof(IValidateOptions<>).MakeGenericType(type);
            var validatorType = typeof(DataAnnotationValidateOptions<>).MakeGenericType(type);

            // Added with AddSingleton, not TryAdd, so each call adds another validator for the
            // type.
            services.AddSingleton(validatorInterType, _ => Activator.CreateInstance(
                                                                                validatorType,
                                                                                name ?? Microsoft.Extensions.Options.Options.DefaultName) ??
                                                                        throw new TypeInitializationException(validatorType.FullName, null));

            return services;
        }

        /// <summary>
        /// A type derived from neither base throws, but only when a factory using it runs, not at
        /// registration.
        /// </summary>
        private static Type GetOwningManager(Type type)
        {
            if (type.IsAssignableTo(typeof(ComponentOptionsBase)))
                return typeof(IOptionsManager);

            if (type.IsAssignableTo(typeof(ComponentStateBase)))
                return typeof(IStateManager);

            throw new NotImplementedException($"Manager for type {type} is not defined.");
        }
    }
}
