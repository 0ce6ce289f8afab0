/*
 * Stand-in for the host CMS's site, routing and edit-mode API, written from this project's
 * callers; not the real host. SiteDefinition.Current is set by the host.
 */
using EPiServer.Core;
using System;

namespace EPiServer.Editor
{
    public static class PageEditing
    {
        public static string GetEditUrl(ContentReference contentLink) => $"/cms/edit/{contentLink.ID}";
    }
}

namespace EPiServer.Web
{
    public class SiteDefinition
    {
        public static SiteDefinition Current { get; set; } = new();

        public Uri? SiteUrl { get; set; }
    }

    public static class VirtualPathUtility
    {
        public static string Combine(string basePath, string relativePath) => basePath.TrimEnd('/') + "/" + relativePath.TrimStart('/');
    }
}

namespace EPiServer.Web.Routing
{
    public class UrlResolverArguments
    {
        public bool ForceAbsolute { get; set; }
    }

    public interface IUrlResolver
    {
        string GetUrl(ContentReference contentLink, string language, UrlResolverArguments arguments);
    }
}
