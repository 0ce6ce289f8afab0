using AdaptiveImages.Models;
using AdaptiveImages.Teldevik.Usage;
using EPiServer;
using EPiServer.Core;
using System;
using Xunit;

namespace Tests;

/// <summary>
/// Holds images at three depths: directly, inside an AdaptiveImage, and inside a block property.
/// </summary>
public class ImagePage : PageData
{
    public SingleImage? Hero { get; set; }
    public AdaptiveImage? Banner { get; set; }
    public ImageBlock? Teaser { get; set; }
}

public class ImageBlock : BlockData
{
    public SingleImage? Image { get; set; }
}

/// <summary>
/// Has no image property, so the job leaves its type out of the type count.
/// </summary>
public class TextPage : PageData
{
}

public class UsageReportingTests
{
    /// <summary>
    /// Provider defaults to "teldevik", the name the reporting code counts, so passing any other
    /// name marks an image that must be skipped.
    /// </summary>
    private static SingleImage Image(string id, string provider = "teldevik") => new() { Id = id, Provider = provider };

    /// <summary>Images 1 and 3 of this provider, 1 twice, beside ids that are not reported.</summary>
    private static ImagePage Page(int id, bool published = false) => new()
    {
        ContentLink = new(id), Name = $"Page {id}", Published = published, Hero = Image("1"),
        Banner = new AdaptiveImage { Small = Image("1"), Medium = Image("not-a-number"), Large = Image("5", "other") },
        Teaser = new ImageBlock { Image = Image("3") }
    };

    /// <summary>
    /// The same repository is passed for all three content services the job takes, together with
    /// the shared settings.
    /// </summary>
    private static TeldevikUsageReportingScheduledJob Job(InMemoryContentRepository content) => new(content, content, content, TestHost.Settings);

    [Fact]
    public void Publishing_reports_the_images_of_a_page_or_block_and_moving_it_to_the_trash_reports_none()
    {
        var block = new ImageBlock { ContentLink = new(102), Name = "Block", Image = Image("4") };
        TestHost.Content.Save(block);
        TestHost.Content.Publish(block.ContentLink);
        // A block's report key is its bare GUID, with no language suffix.
        Assert.Equal([4], ApiStandIn.Usage[block.ContentGuid.ToString()].FileIds);

        var page = Page(100);
        TestHost.Content.Save(page);

        TestHost.Content.Publish(page.ContentLink);
        var report = ApiStandIn.Usage[$"{page.ContentGuid}_en"];
        // Image 1 appears twice but is reported once, and the ids "not-a-number" and the "other"
        // provider's 5 are dropped, leaving [1, 3].
        Assert.Equal([1, 3], report.FileIds);
        // The description is the page name, and the URL is built on the site URL set in TestHost.
        Assert.Equal(("Page 100", "http://site.test/en/content/100/"), (report.Description, report.Url));

        TestHost.Content.Move(page.ContentLink, ContentReference.WasteBasket);
        // Moving to the trash sends an empty report for the same key, so the key remains with no
        // file ids.
        Assert.Empty(ApiStandIn.Usage[$"{page.ContentGuid}_en"].FileIds);
    }

    [Fact]
    public void Publishing_succeeds_unreported_while_the_library_is_unreachable()
    {
        var page = Page(103);
        TestHost.Content.Save(page);
        // While connections are dropped, Publish must still return without throwing. The finally
        // block restores the flag so later tests can reach the library.
        TestHost.LibraryUnreachable = true;
        try
        {
            TestHost.Content.Publish(page.ContentLink);
        }
        finally
        {
            TestHost.LibraryUnreachable = false;
        }
        Assert.False(ApiStandIn.Usage.ContainsKey($"{page.ContentGuid}_en"));
    }

    [Fact]
    public void Nothing_is_reported_when_reporting_is_off()
    {
        var page = Page(101);
        TestHost.Content.Save(page);
        // Settings are shared with every test, so the flag is restored in finally.
        TestHost.Settings.ReportImageUse = false;
        try
        {
            TestHost.Content.Publish(page.ContentLink);
            Assert.Equal("Cancelled. Image use reporting has been disabled through settings.", Job(TestHost.Content).Execute());
        }
        finally
        {
            TestHost.Settings.ReportImageUse = true;
        }
        Assert.False(ApiStandIn.Usage.ContainsKey($"{page.ContentGuid}_en"));
    }

    [Fact]
    public void The_scheduled_job_reports_every_published_item_with_image_properties()
    {
        var content = new InMemoryContentRepository();
        var published = Page(200, published: true);
        var unpublished = Page(201);
        var block = new ImageBlock { ContentLink = new(202), Name = "Block", Published = true, Image = Image("4") };
        content.Save(published);
        content.Save(unpublished);
        content.Save(block);
        content.Save(new TextPage { ContentLink = new(203), Published = true });

        // Trace: images 1 and 3 from page 200 plus 4 from the block make 3 images, from 2 items of
        // 2 types. The unpublished page and the TextPage are not counted.
        Assert.Equal("Reported 3 images from 2 content items across 2 content types.", Job(content).Execute());
        Assert.Equal([1, 3], ApiStandIn.Usage[$"{published.ContentGuid}_en"].FileIds);
        Assert.Equal([4], ApiStandIn.Usage[block.ContentGuid.ToString()].FileIds);
        // The block's URL points at the CMS edit view for content 202.
        Assert.Equal("http://site.test/cms/edit/202", ApiStandIn.Usage[block.ContentGuid.ToString()].Url);
        Assert.False(ApiStandIn.Usage.ContainsKey($"{unpublished.ContentGuid}_en"));
    }

    [Fact]
    public void The_scheduled_job_stops_between_items()
    {
        var content = new InMemoryContentRepository();
        content.Save(Page(300, published: true));
        var job = Job(content);
        // A stop is requested at the first status change, so the job halts before reporting
        // anything and says 0 images.
        job.StatusChanged += (_, _) => job.Stop();

        Assert.Equal("Stopped after reporting 0 images.", job.Execute());
    }
}
