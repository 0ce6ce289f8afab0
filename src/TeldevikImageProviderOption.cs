/*
 * Picker option that also records whether a search includes subfolders.
 */
using AdaptiveImages.Providers;

namespace AdaptiveImages.Teldevik;

internal class TeldevikImageProviderOption : ImageProviderOption
{
    public bool IncludeSubFolders { get; set; }
}
