/*
 * Stand-in for the host CMS's content model and content API, written from this project's callers;
 * not the real host. Pages and blocks share one base that holds the item's published state.
 */
using EPiServer.Core;
using System;
using System.Collections.Generic;
using System.Globalization;

namespace EPiServer.Core
{
    public class ContentReference(int id)
    {
        public static readonly ContentReference WasteBasket = new(2);

        public int ID { get; } = id;

        /// <summary>
        /// Compares the ID alone, as this reference has no work ID or provider name, both of which
        /// the CMS's reference carries.
        /// </summary>
        public bool CompareToIgnoreWorkID(ContentReference? other) => other != null && other.ID == ID;
    }

    public interface IContent
    {
        string Name { get; set; }
        ContentReference ContentLink { get; set; }
        Guid ContentGuid { get; set; }
        ContentReference ParentLink { get; set; }
        bool IsDeleted { get; set; }
    }

    public interface ILocalizable
    {
        CultureInfo Language { get; set; }
    }

    public abstract class ContentData : IContent
    {
        public string Name { get; set; } = "";
        public ContentReference ContentLink { get; set; } = new(0);
        public Guid ContentGuid { get; set; } = Guid.NewGuid();
        public ContentReference ParentLink { get; set; } = new(1);
        public bool IsDeleted { get; set; }
        public bool Published { get; set; }
    }

    public enum PagePublishedStatus { Published }

    public class PageData : ContentData, ILocalizable
    {
        public CultureInfo Language { get; set; } = CultureInfo.GetCultureInfo("en");

        /// <summary>
        /// The status argument is ignored and only the flag counts; the CMS also checks the start
        /// and stop publish dates.
        /// </summary>
        public bool CheckPublishedStatus(PagePublishedStatus status) => Published;
    }

    public class BlockData : ContentData
    {
    }

    public class ContentEventArgs(IContent content) : EventArgs
    {
        public IContent Content { get; } = content;
        public ContentReference ContentLink { get; } = content.ContentLink;
    }
}

namespace EPiServer
{
    public interface IContentLoader
    {
        T Get<T>(ContentReference contentLink) where T : IContent;
    }

    public interface IContentEvents
    {
        event EventHandler<ContentEventArgs> PublishedContent;
        event EventHandler<ContentEventArgs> MovedContent;
        event EventHandler<ContentEventArgs> DeletedContent;
    }
}

namespace EPiServer.Cms.Shell
{
    public static class ContentExtensions
    {
        public static bool IsPublished(this IContent content) => content is ContentData { Published: true };
    }
}

namespace EPiServer.DataAbstraction
{
    public class ContentType
    {
        public string Name { get; set; } = "";
        public Type? ModelType { get; set; }
    }

    public class ContentUsage
    {
        public ContentReference ContentLink { get; set; } = new(0);
    }

    public interface IContentTypeRepository
    {
        IEnumerable<ContentType> List();
    }

    public interface IContentModelUsage
    {
        IList<ContentUsage> ListContentOfContentType(ContentType contentType);
    }
}
