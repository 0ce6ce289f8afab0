/*
 * Stand-in for the host CMS's service location API, written from this project's callers; not the
 * real host. The host sets ServiceLocator.Current once after building its services.
 */
using Microsoft.Extensions.DependencyInjection;
using System;

namespace EPiServer.ServiceLocation
{
    public static class ServiceLocator
    {
        public static IServiceProvider? Current { get; set; }
    }

    public readonly struct Injected<T> where T : notnull
    {
        public T Service => (ServiceLocator.Current ?? throw new InvalidOperationException("ServiceLocator.Current is not set.")).GetRequiredService<T>();
    }
}
