/*
 * Stand-in for the image add-on's helpers, written from this project's callers; not the real
 * add-on.
 */
using AdaptiveImages.Providers;
using EPiServer.Core;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Reflection;
using System.Security.Claims;
using System.Security.Principal;
using System.Threading.Tasks;

namespace AdaptiveImages.Helpers
{
    public static class SecurityUtil
    {
        public const string EditorRole = "CmsEditors";
        public const string AdministratorRole = "CmsAdmins";

        public static bool IsCmsUser(IPrincipal? principal) =>
            principal?.Identity?.IsAuthenticated == true && (principal.IsInRole(EditorRole) || principal.IsInRole(AdministratorRole));

        public static string? GetEmail(IPrincipal? principal) => (principal as ClaimsPrincipal)?.FindFirst(ClaimTypes.Email)?.Value;
    }

    /// <summary>In-memory asset cache, keyed by provider name and asset id.</summary>
    public static class ImageProviderAssetCache
    {
        private static readonly ConcurrentDictionary<(string Provider, string Id), IImageProviderAsset> _assets = new();

        public static IImageProviderAsset? GetAssetFromCache(string id, string providerName) =>
            _assets.TryGetValue((providerName, id), out var asset) ? asset : null;

        public static void AddAssetToCache(IImageProviderAsset asset) => _assets[(asset.Provider, asset.Id)] = asset;
    }

    /// <summary>Lets one caller fetch an asset while the others for the same id wait for it.</summary>
    public class ImageProviderAssetRequestQueue(int timeoutSeconds)
    {
        private readonly ConcurrentDictionary<(string Provider, string Id), TaskCompletionSource> _requests = new();

        /// <summary>True only for the caller that adds the entry.</summary>
        public bool AddToQueue(string id, string provider) => _requests.TryAdd((provider, id), new TaskCompletionSource());

        public void RemoveFromQueue(string id, string provider)
        {
            if (_requests.TryRemove((provider, id), out var request))
                request.TrySetResult();
        }

        /// <summary>Waits until the entry is removed; true when the timeout passes first.</summary>
        public async Task<bool> WaitUntilComplete(string id, string provider)
        {
            if (!_requests.TryGetValue((provider, id), out var request))
                return false;
            var timeout = Task.Delay(TimeSpan.FromSeconds(timeoutSeconds));
            return await Task.WhenAny(request.Task, timeout) == timeout;
        }
    }

    public static class ContentExtensions
    {
        /// <summary>Each property of type T with its owner, on the content and in the blocks it holds.</summary>
        public static IEnumerable<(PropertyInfo, object)> GetImageProperties<T>(this IContent content)
        {
            foreach (var property in content.GetType().GetProperties())
            {
                if (property.PropertyType == typeof(T))
                    yield return (property, content);
                else if (typeof(BlockData).IsAssignableFrom(property.PropertyType) && property.GetValue(content) is BlockData block)
                    foreach (var pair in block.GetImageProperties<T>())
                        yield return pair;
            }
        }
    }
}
