/*
 * The example's content types and items: a page with a SingleImage and an AdaptiveImage that use
 * ids of the API stand-in's library (id 1 twice), a page without images and a shared block.
 */
using AdaptiveImages.Models;
using EPiServer;
using EPiServer.Core;

public class StartPage : PageData
{
    public SingleImage? Hero { get; set; }
    public AdaptiveImage? Banner { get; set; }
}

public class TextPage : PageData
{
    public string? Body { get; set; }
}

public class TeaserBlock : BlockData
{
    public SingleImage? Image { get; set; }
}

public static class SampleContent
{
    public static void Save(InMemoryContentRepository repository)
    {
        static SingleImage Image(string id) => new() { Id = id, Provider = "teldevik" };

        repository.Save(new StartPage
        {
            ContentLink = new(3), Name = "Start", Published = true, Hero = Image("1"),
            Banner = new AdaptiveImage { Small = Image("2"), Medium = Image("3"), Large = Image("1") }
        });
        repository.Save(new TextPage { ContentLink = new(4), Name = "About", Published = true, Body = "No images here." });
        repository.Save(new TeaserBlock { ContentLink = new(5), Name = "Teaser", Published = true, Image = Image("4") });
    }
}
