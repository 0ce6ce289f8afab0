/*
 * Asset that keeps the download URL, so a later download needs no second lookup.
 */
using AdaptiveImages.Providers;

namespace AdaptiveImages.Teldevik
{
    internal class TeldevikImageProviderAsset : ImageProviderAsset
    {
        public string? DownloadUrl { get; set; }
    }
}
