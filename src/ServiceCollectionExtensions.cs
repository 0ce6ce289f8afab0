/*
 * Registers the integration: the settings go into DI as a singleton, the provider instance goes
 * into the process-wide ImageProviderFactory, and a hosted service for usage reporting is added.
 */
using AdaptiveImages.Teldevik.Usage;
using AdaptiveImages.Providers;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Linq;

namespace AdaptiveImages.Teldevik;

public static class ServiceCollectionExtensions
{
    public static IServiceCollection AddTeldevik(this IServiceCollection services, TeldevikSettings settings)
    {
        // Verify if we don't already have a BMC provider
        if (ImageProviderFactory.Instance.List().Any(provider => provider is TeldevikImageProvider))
            throw new NotSupportedException("Multiple BMC image providers are currently not supported");

        services.AddSingleton(settings);
        ImageProviderFactory.Instance.Register(new TeldevikImageProvider(settings));

        // Enable usage reporting
        services.AddHostedService<TeldevikUsageHostedService>();

        return services;
    }
}
