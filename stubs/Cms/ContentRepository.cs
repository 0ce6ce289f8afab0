/*
 * Stand-in for the host CMS's content store, written from this project's callers; not the real
 * host. One in-memory repository serves content, content events, content types (the model classes
 * of the saved items) and content usage; Save, Publish, Move and Delete are the host's own edits.
 */
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.DependencyInjection;
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;

namespace EPiServer
{
    public class InMemoryContentRepository : IContentLoader, IContentEvents, IContentTypeRepository, IContentModelUsage
    {
        private readonly ConcurrentDictionary<int, IContent> _items = new();

        public event EventHandler<ContentEventArgs>? PublishedContent;
        public event EventHandler<ContentEventArgs>? MovedContent;
        public event EventHandler<ContentEventArgs>? DeletedContent;

        /// <summary>
        /// A missing ID throws KeyNotFoundException and a wrong type an InvalidCastException here,
        /// where the CMS's loader throws ContentNotFoundException and TypeMismatchException.
        /// </summary>
        public T Get<T>(ContentReference contentLink) where T : IContent =>
            _items.TryGetValue(contentLink.ID, out var item) ? (T)item : throw new KeyNotFoundException($"No content with ID {contentLink.ID}");

        public void Save(IContent content) => _items[content.ContentLink.ID] = content;

        public void Publish(ContentReference contentLink)
        {
            var content = Get<IContent>(contentLink);
            ((ContentData)content).Published = true;
            PublishedContent?.Invoke(this, new ContentEventArgs(content));
        }

        public void Move(ContentReference contentLink, ContentReference destination)
        {
            var content = Get<IContent>(contentLink);
            content.ParentLink = destination;
            MovedContent?.Invoke(this, new ContentEventArgs(content));
        }

        public void Delete(ContentReference contentLink)
        {
            var content = Get<IContent>(contentLink);
            // Only flags the item and raises DeletedContent; Get still returns it, whereas the
            // CMS's Delete removes content for good.
            content.IsDeleted = true;
            DeletedContent?.Invoke(this, new ContentEventArgs(content));
        }

        /// <summary>
        /// Lists only the types of saved items, not every registered type as the CMS does.
        /// </summary>
        public IEnumerable<ContentType> List() =>
            _items.Values.Select(item => item.GetType()).Distinct().Select(type => new ContentType { Name = type.Name, ModelType = type });

        public IList<ContentUsage> ListContentOfContentType(ContentType contentType) =>
            _items.Values.Where(item => item.GetType() == contentType.ModelType).OrderBy(item => item.ContentLink.ID)
                .Select(item => new ContentUsage { ContentLink = item.ContentLink }).ToList();
    }

    /// <summary>Gives a page's URL under SiteDefinition.Current.SiteUrl.</summary>
    public class SiteUrlResolver : IUrlResolver
    {
        public string GetUrl(ContentReference contentLink, string language, UrlResolverArguments arguments)
        {
            var path = $"/{language}/content/{contentLink.ID}/";
            return arguments.ForceAbsolute ? new Uri(SiteDefinition.Current.SiteUrl!, path).ToString() : path;
        }
    }

    public static class ContentRepositoryServiceCollectionExtensions
    {
        /// <summary>Registers one InMemoryContentRepository under each of its host APIs, and the SiteUrlResolver.</summary>
        public static IServiceCollection AddInMemoryContent(this IServiceCollection services) => services
            .AddSingleton<InMemoryContentRepository>()
            .AddSingleton<IContentLoader>(provider => provider.GetRequiredService<InMemoryContentRepository>())
            .AddSingleton<IContentEvents>(provider => provider.GetRequiredService<InMemoryContentRepository>())
            .AddSingleton<IContentTypeRepository>(provider => provider.GetRequiredService<InMemoryContentRepository>())
            .AddSingleton<IContentModelUsage>(provider => provider.GetRequiredService<InMemoryContentRepository>())
            .AddSingleton<IUrlResolver, SiteUrlResolver>();
    }
}
