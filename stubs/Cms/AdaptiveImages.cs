/*
 * Stand-in for the image add-on that loads this provider (its provider, model and configuration
 * API), written from this project's callers; not the real add-on.
 */
using AdaptiveImages.Providers.AlternateText;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;

namespace AdaptiveImages.Providers
{
    /// <summary>
    /// Declares the provider contract (options that can nest through Children, asset metadata,
    /// downloaded bytes and the provider interface), with a plain settable class for each, and a
    /// process-wide factory that guards its provider list with a lock. List returns a copy taken
    /// under that lock, so a later Register does not change a list a caller already holds.
    /// </summary>
    [Flags]
    public enum ImageProviderOptionCapability { None = 0, Select = 1, Search = 2 }

    [Flags]
    public enum ImageProviderMetaDataProperty { None = 0, Title = 1, Description = 2, Copyright = 4, Keywords = 8 }

    public interface IImageProviderOption
    {
        string Id { get; }
        string? DisplayName { get; }
        IList<IImageProviderOption>? Children { get; }
        ImageProviderOptionCapability Capabilities { get; }
        int SearchResultPageSize { get; }
    }

    public class ImageProviderOption : IImageProviderOption
    {
        public string Id { get; set; } = "";
        public string? DisplayName { get; set; }
        public IList<IImageProviderOption>? Children { get; set; }
        public ImageProviderOptionCapability Capabilities { get; set; }
        public int SearchResultPageSize { get; set; }
    }

    public interface IImageProviderAsset
    {
        string Id { get; }
        string Provider { get; }
        string? Name { get; }
        string? Filename { get; }
        string? Description { get; }
        string? Copyright { get; }
        string[]? Keywords { get; }
        int Filesize { get; }
        int Width { get; }
        int Height { get; }
        string? Thumbnail { get; }
    }

    public class ImageProviderAsset : IImageProviderAsset
    {
        public string Id { get; set; } = "";
        public string Provider { get; set; } = "";
        public string? Name { get; set; }
        public string? Filename { get; set; }
        public string? Description { get; set; }
        public string? Copyright { get; set; }
        public string[]? Keywords { get; set; }
        public int Filesize { get; set; }
        public int Width { get; set; }
        public int Height { get; set; }
        public string? Thumbnail { get; set; }
    }

    public interface IImageProviderAssetData
    {
        byte[] Bytes { get; }
        string MimeType { get; }
    }

    public class ImageProviderAssetData : IImageProviderAssetData
    {
        public byte[] Bytes { get; set; } = [];
        public string MimeType { get; set; } = "";
    }

    public interface IImageProvider
    {
        string Name { get; set; }
        string DisplayName { get; set; }
        ImageProviderMetaDataProperty MetadataProperties { get; set; }
        int SearchResultPageSize { get; set; }
        IList<IImageProviderOption> Options { get; }
        IAlternateTextGenerator AlternateTextGenerator { get; set; }
        Task<string?> GetUrlAsync(string id);
        Task<IImageProviderAssetData> DownloadAsync(string id);
        Task<IImageProviderAsset> GetAsync(string id);
        Task<IList<IImageProviderAsset>> SearchAsync(string criteria, IEnumerable<IImageProviderOption>? options = null, int? searchResultPage = null);
        Task<IImageProviderAsset> UpdateAsync(IImageProviderAsset metadata, IEnumerable<IImageProviderOption>? options = null);
        Task<IImageProviderAsset> UploadAsync(IImageProviderAsset metadata, IImageProviderAssetData payload, IEnumerable<IImageProviderOption>? options = null);
    }

    /// <summary>The process-wide list of image providers that the add-on offers to editors.</summary>
    public class ImageProviderFactory
    {
        public static ImageProviderFactory Instance { get; } = new();

        private readonly List<IImageProvider> _providers = [];

        public IList<IImageProvider> List()
        {
            lock (_providers)
                return _providers.ToList();
        }

        public void Register(IImageProvider provider)
        {
            lock (_providers)
                _providers.Add(provider);
        }
    }
}

namespace AdaptiveImages.Providers.AlternateText
{
    public interface IAlternateTextGenerator
    {
    }
}

namespace AdaptiveImages.Core
{
    public class AdaptiveImagesException(string message) : Exception(message);
}

namespace AdaptiveImages.Configuration
{
    public static class AddonSettings
    {
        /// <summary>On unless the host turns the add-on off.</summary>
        public static bool Enabled { get; set; } = true;
    }
}

namespace AdaptiveImages.Models
{
    public class SingleImage
    {
        public string? Id { get; set; }
        public string? Provider { get; set; }
    }

    public class AdaptiveImage
    {
        public SingleImage? Small { get; set; }
        public SingleImage? Medium { get; set; }
        public SingleImage? Large { get; set; }
    }
}
