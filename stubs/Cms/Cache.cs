/*
 * Stand-in for the host CMS's object cache, written from this project's callers; not the real host.
 * An in-memory cache that honours the expiry.
 */
using EPiServer.Framework.Cache;
using Microsoft.Extensions.Caching.Memory;
using System;

namespace EPiServer
{
    public static class CacheManager
    {
        private static readonly MemoryCache _cache = new(new MemoryCacheOptions());

        public static object? Get(string key) => _cache.Get(key);

        public static void Insert(string key, object value, CacheEvictionPolicy policy)
        {
            var options = new MemoryCacheEntryOptions();
            if (policy.TimeoutType == CacheTimeoutType.Sliding)
                options.SlidingExpiration = policy.Expiration;
            else
                options.AbsoluteExpirationRelativeToNow = policy.Expiration;
            _cache.Set(key, value, options);
        }
    }
}

namespace EPiServer.Framework.Cache
{
    public enum CacheTimeoutType { Sliding, Absolute }

    public class CacheEvictionPolicy(TimeSpan expiration, CacheTimeoutType timeoutType)
    {
        public TimeSpan Expiration { get; } = expiration;
        public CacheTimeoutType TimeoutType { get; } = timeoutType;
    }
}
