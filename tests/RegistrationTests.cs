/*
 * Checks that AddTeldevik registers one settings instance, shared with the provider, plus the
 * usage hosted service. It also checks that a second registration in the process is refused and
 * that settings reject bad arguments.
 */
using AdaptiveImages.Teldevik;
using AdaptiveImages.Teldevik.Usage;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using System;
using Xunit;

namespace Tests;

public class RegistrationTests
{
    [Fact]
    public void AddTeldevik_registers_settings_provider_and_usage_service_once()
    {
        Assert.Same(TestHost.Settings, TestHost.Host.Services.GetRequiredService<TeldevikSettings>());
        Assert.Same(TestHost.Settings, TestHost.Provider.Settings);
        Assert.Contains(TestHost.Host.Services.GetServices<IHostedService>(), service => service is TeldevikUsageHostedService);

        // TestHost has already registered a provider, so a second AddTeldevik call throws even
        // when it targets a brand-new ServiceCollection.
        Assert.Throws<NotSupportedException>(() => new ServiceCollection().AddTeldevik(TestHost.Settings));
    }

    [Fact]
    public void Settings_refuse_missing_host_missing_key_and_user_specific_authentication_without_common_key()
    {
        // A blank host or key throws ArgumentNullException, and user-specific authentication
        // without a common key throws NotSupportedException.
        Assert.Throws<ArgumentNullException>(() => new TeldevikSettings(" ", "key"));
        Assert.Throws<ArgumentNullException>(() => new TeldevikSettings("host", ""));
        Assert.Throws<NotSupportedException>(() => new TeldevikSettings("host", "key", userSpecificAuthentication: true));
    }
}
