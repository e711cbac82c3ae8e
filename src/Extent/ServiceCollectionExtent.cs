/*
 * Registers the service as a singleton, so feeds added through it persist for the container's
 * lifetime.
 */
using Microsoft.Extensions.DependencyInjection;

namespace Eltavo.DependencyCheck.Extent;

public static class ServiceCollectionExtent
{
    public static IServiceCollection RegisterDependencyCheckService(this IServiceCollection serviceCollection)
    {
        return serviceCollection.AddSingleton<IDependencyCheckService, DependencyCheckService>();
    }
}
