using AdaptiveImages.Providers;
using AdaptiveImages.Teldevik;
using System;
using System.IO;
using System.Linq;
using System.Threading.Tasks;
using Xunit;

namespace Tests;

public class ProviderTests
{
    private static TeldevikImageProvider Provider => TestHost.Provider;

    /// <summary>
    /// Renders each option as "Id DisplayName" so a whole tree level compares as one array. A null
    /// Children list makes the test fail with an exception.
    /// </summary>
    private static string[] Describe(System.Collections.Generic.IEnumerable<IImageProviderOption>? options) =>
        options!.Select(option => $"{option.Id} {option.DisplayName}").ToArray();

    private static async Task<string[]> SearchIds(string criteria, IImageProviderOption option, int? page = null) =>
        (await Provider.SearchAsync(criteria, [option], page)).Select(asset => asset.Id).ToArray();

    [Fact]
    public void Options_give_everything_then_the_root_folders_subfolders_as_a_tree()
    {
        TestHost.Request(null);
        var options = Provider.Options;

        // A level lists its own folder first under the folder icon (1 at the top, 2 inside
        // Products), then its subfolders. People has no subfolders, so its Children list is empty
        // with no entry for itself.
        Assert.Equal(["-1 Everything", "1 📁", "2 Products", "3 People"], Describe(options));
        Assert.Equal(["2 📁", "4 Logos"], Describe(options[2].Children));
        Assert.Empty(options[3].Children!);
    }

    [Fact]
    public void Options_are_empty_when_the_library_refuses_the_key()
    {
        var provider = new TeldevikImageProvider(new TeldevikSettings(TestHost.ApiUrl, "not-the-key")) { Name = "teldevik-wrong-key" };

        Assert.Empty(provider.Options);
    }

    [Fact]
    public async Task Search_is_scoped_to_the_folder_paged_and_for_editors_only()
    {
        TestHost.Request("anna@example.com");
        var options = Provider.Options;

        // Scoped to folder 2, an empty search gives assets 2 and 3. "MUG" still finds asset 2, so
        // matching ignores case.
        Assert.Equal(["2", "3"], await SearchIds("", options[2]));
        Assert.Equal(["2"], await SearchIds("MUG", options[2]));
        Assert.Equal(["4"], await SearchIds("logo", options[0]));
        ((TeldevikImageProviderOption)options[0]).SearchResultPageSize = 2;
        // With the option's page size set to 2, page 2 of the whole-library search returns assets
        // 3 and 4.
        Assert.Equal(["3", "4"], await SearchIds("", options[0], 2));

        TestHost.Request(null);
        // Without an editor in the current request, search returns an empty result instead of
        // throwing.
        Assert.Empty(await Provider.SearchAsync("", [options[0]]));
    }

    [Fact]
    public async Task GetAsync_maps_the_metadata_and_concurrent_callers_share_one_request()
    {
        var asset = await Provider.GetAsync("5");

        Assert.Equal(("5", "teldevik", "portrait.png", "portrait.png"), (asset.Id, asset.Provider, asset.Name, asset.Filename));
        Assert.Equal(("Portrait of an employee", "Photo: HR", 84, 12, 18), (asset.Description, asset.Copyright, asset.Filesize, asset.Width, asset.Height));
        Assert.Equal(["staff"], asset.Keywords!);
        Assert.Equal($"{TestHost.ApiUrl}/api/treasury/v1/files/5/preview", asset.Thumbnail);

        // Two overlapping GetAsync calls for one id resolve to the very same instance, and an
        // unknown id such as 999 throws ArgumentException.
        var both = await Task.WhenAll(Provider.GetAsync("3"), Provider.GetAsync("3"));
        Assert.Same(both[0], both[1]);
        await Assert.ThrowsAsync<ArgumentException>(() => Provider.GetAsync("999"));
    }

    [Fact]
    public async Task GetUrlAsync_gives_the_download_url_and_DownloadAsync_its_bytes_and_mime_type()
    {
        Assert.Equal($"{TestHost.ApiUrl}/api/treasury/v1/files/2/original", await Provider.GetUrlAsync("2"));

        var data = await Provider.DownloadAsync("2");
        Assert.Equal(File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "library", "mug.png")), data.Bytes);
        Assert.Equal("image/png", data.MimeType);
        // Asset 6 comes back with the MIME type "image/jpg", exactly as this assertion spells it.
        Assert.Equal("image/jpg", (await Provider.DownloadAsync("6")).MimeType);
    }
}
