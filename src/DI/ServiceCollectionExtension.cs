/*
 * Wires the RENRILIO data layer into a dependency-injection container. The parameterless overload
 * reads both connection strings from environment variables and passes them to the explicit
 * overload. That overload builds the reader, writer and measurer provider through
 * RENRILIOFactory.Create, then builds a repository around the same measurer provider. Every
 * instance is created at registration time, not when first resolved.
 */
using RENRILIO.CoreLib.Constants;
using RENRILIO.CoreLib.Services;
using Microsoft.Extensions.DependencyInjection;
using SM.Measurer;

namespace RENRILIO.CoreLib.DI
{
    /// <summary>
    /// Registers the RENRILIO reader, writer, repository, settings and measurer provider as singletons.
    /// </summary>
    public static class ServiceCollectionExtension
    {
        public static IServiceCollection AddRENRILIO(this IServiceCollection services)
        {
            // GetEnvironmentVariable returns null for an unset variable, and that null is passed
            // on without a check.
            var tarantoolConnectionString = System.Environment.GetEnvironmentVariable(EnvConstants.TarantoolConnectionString_VariableName);
            var mongoDBConnectionString = System.Environment.GetEnvironmentVariable(EnvConstants.MongoConnectionString_VariableName);

            return AddRENRILIO(services, tarantoolConnectionString, mongoDBConnectionString);

        }

        public static IServiceCollection AddRENRILIO(this IServiceCollection services, string tarantoolConnectionString, string mongoDBConnectionString)
        {
            // Runs before any factory object is built.
            RENRILIOFactory.MapClassesIfNeed();
            services.AddSingleton<RENRILIOFactory>();

            var (reader, writer, measurerProvider) = RENRILIOFactory.Create(tarantoolConnectionString, mongoDBConnectionString, true, null);
            services.AddSingleton(reader);
            services.AddSingleton(writer);

            // The repository gets the measurer provider returned by Create, so the repository and
            // the registered IMeasurerProvider share one instance.
            services.AddSingleton(RENRILIOFactory.CreateRepo(tarantoolConnectionString, mongoDBConnectionString, measurerProvider));
            // Keeps both raw connection strings resolvable for consumers after registration.
            services.AddSingleton(new RENRILIOFactory.Settings(tarantoolConnectionString, mongoDBConnectionString));
            services.AddSingleton<IMeasurerProvider>(measurerProvider);
            return services;
        }
    }
}
