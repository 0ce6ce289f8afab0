/*
 * Finds the media bank images that a page or block references and posts them to every registered
 * media bank provider. GetImagesInUse reads the SingleImage and AdaptiveImage property values and
 * keeps images whose provider is a registered TeldevikImageProvider. It removes duplicates and
 * lazily yields numeric ids. ReportUsage groups those images by provider name and sends one
 * request to each provider, including providers with no images. CreateRequestDto builds the
 * content id, URL and label for the request and returns null for content it cannot describe, in
 * which case that provider gets no request.
 */
using System.Collections.Generic;
using System.Linq;
using System.Net.Http;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using AdaptiveImages.Helpers;
using AdaptiveImages.Providers;
using EPiServer.Core;
using EPiServer.Editor;
using EPiServer.ServiceLocation;
using EPiServer.Web;
using EPiServer.Web.Routing;
using Microsoft.Extensions.Logging;

namespace AdaptiveImages.Teldevik.Usage
{
    internal class TeldevikUsageReporting
    {
        /// <summary>
        /// Resolved from the service locator when Service is read, because these methods are
        /// static.
        /// </summary>
        private static Injected<IUrlResolver> _urlResolver;
        private static Injected<ILogger<TeldevikUsageReporting>> _logger;

        /// <summary>
        /// Returns null for content that is neither PageData nor BlockData, or when building the
        /// URL throws.
        /// </summary>
        private static UsageRequestDto CreateRequestDto(IContent content, params int[] imageIds)
        {
            try
            {
                if (content is PageData page)
                {
                    // An absolute public URL for this page in its own language; a null result
                    // throws at ToString and is caught below.
                    var url = _urlResolver.Service
                        .GetUrl(page.ContentLink, page.Language.TwoLetterISOLanguageName, new UrlResolverArguments { ForceAbsolute = true })
                        .ToString();
                    var label = page.Name;

                    // A language suffix such as "_en" keeps each language version of a page as a
                    // separate usage entry.
                    return new UsageRequestDto(page.ContentGuid + "_" + page.Language.TwoLetterISOLanguageName, label,
                                               url, imageIds);
                }

                if (content is BlockData block)
                {
                    string uniqueId;

                    // Localizable blocks are keyed per language like pages; other blocks use the
                    // bare GUID, so one entry covers all languages.
                    if (block is ILocalizable localizableBlock)
                    {
                        uniqueId = $"{content.ContentGuid}_{localizableBlock.Language.TwoLetterISOLanguageName}";
                    }
                    else
                    {
                        uniqueId = content.ContentGuid.ToString();
                    }


                    // Blocks are linked to their edit view on the current site; without a current
                    // site the edit path is combined with an empty base.
                    var siteUrl = SiteDefinition.Current?.SiteUrl?.ToString() ?? "";
                    var url = VirtualPathUtility.Combine(siteUrl,
                                                         PageEditing.GetEditUrl(content.ContentLink));
                    var label = content.Name;

                    return new UsageRequestDto(uniqueId, label, url, imageIds);
                }
            }
            catch
            {
                _logger.Service.LogError("Failed to report image usage for content with ID: {contentId}", new object[] { content?.ContentLink?.ID });
            }

            return null;
        }

        /// <summary>
        /// Because this is an iterator, nothing runs, not even the first debug log, until a caller
        /// enumerates it; each enumeration repeats the work, and the final log runs only when the
        /// sequence is read to the end.
        /// </summary>
        internal static IEnumerable<TeldevikImage> GetImagesInUse(IContent content)
        {
            _logger.Service.LogDebug("Looking up applicable images in use for content \"{contentName}\" ({contentId})...", new object[] { content.Name, content.ContentLink.ID });

            // OfType drops null property values as well as values of other types.
            var adaptiveImagesInUse = content.GetImageProperties<Models.AdaptiveImage>().Select(x => x.Item1.GetValue(x.Item2)).OfType<Models.AdaptiveImage>();
            var imagesInUse = content.GetImageProperties<Models.SingleImage>().Select(x => x.Item1.GetValue(x.Item2)).OfType<Models.SingleImage>();

            // The set keeps each image once, so the same id used in Small and Large, or in two
            // properties, is reported once.
            var combinedImages = new HashSet<(string Provider, string ImageId)>();
            // This query is deferred, so the provider list is read again on each Contains call.
            var imageProviderNames = ImageProviderFactory.Instance.List().OfType<TeldevikImageProvider>().Select(provider => provider.Name);

            // Collect all images in AdaptiveImage properties that have a known provider and has an image id
            foreach (var adaptiveImage in adaptiveImagesInUse)
            {
                if (adaptiveImage.Small != null && !string.IsNullOrWhiteSpace(adaptiveImage.Small.Id) && imageProviderNames.Contains(adaptiveImage.Small.Provider))
                    combinedImages.Add((adaptiveImage.Small.Provider, adaptiveImage.Small.Id));
                if (adaptiveImage.Medium != null && !string.IsNullOrWhiteSpace(adaptiveImage.Medium.Id) && imageProviderNames.Contains(adaptiveImage.Medium.Provider))
                    combinedImages.Add((adaptiveImage.Medium.Provider, adaptiveImage.Medium.Id));
                if (adaptiveImage.Large != null && !string.IsNullOrWhiteSpace(adaptiveImage.Large.Id) && imageProviderNames.Contains(adaptiveImage.Large.Provider))
                    combinedImages.Add((adaptiveImage.Large.Provider, adaptiveImage.Large.Id));
            }
            // Collect all images in SingleImage properties that have a known provider and has an image id
            foreach (var image in imagesInUse)
            {
                if (image != null && !string.IsNullOrWhiteSpace(image.Id) && imageProviderNames.Contains(image.Provider))
                    combinedImages.Add((image.Provider, image.Id));
            }

            var imagesFound = 0; // Number of known/valid images found in content

            // Make sure we don't have any malformed image metadata
            foreach (var imageData in combinedImages.Where(image => !string.IsNullOrWhiteSpace(image.Provider) && !string.IsNullOrWhiteSpace(image.ImageId)))
            {
                // Ids that are not integers are skipped: "123" yields 123, while "abc" yields
                // nothing.
                if (int.TryParse(imageData.ImageId, out var imageId))
                {
                    yield return new TeldevikImage(imageId, imageData.Provider ?? "");
                    imagesFound++;
                }
            }

            _logger.Service.LogDebug("Found {imagesFound} applicable {imagesLabel} in use for content \"{contentName}\" ({contentId})", new object[] { imagesFound, imagesFound == 1 ? "image" : "images", content.Name, content.ContentLink.ID });
        }

        /// <summary>
        /// Returns the total number of image ids sent across providers. For example, 2 images from
        /// one provider and 1 from another return 3. Providers are awaited one after another.
        /// </summary>
        internal static async Task<int> ReportUsage(IContent content, IEnumerable<TeldevikImage> images)
        {
            _logger.Service.LogDebug("Reporting image use for content \"{contentName}\" ({contentId})...", new object[] { content.Name, content.ContentLink.ID });

            // GroupBy is deferred, so each FirstOrDefault below re-enumerates images, which reruns
            // the GetImagesInUse lookup once per provider.
            var imagesByProvider = images.GroupBy(x => x.Provider);
            var numberOfImages = 0;

            foreach (var teldevikImageProvider in ImageProviderFactory.Instance.List().OfType<TeldevikImageProvider>())
            {
                var imagesForProvider = imagesByProvider.FirstOrDefault(x => x.Key == teldevikImageProvider.Name);

                UsageRequestDto dto;
                if (imagesForProvider == null || !imagesForProvider.Any())
                {
                    // With no ids, params passes an empty array, so fileIds is sent as an empty
                    // list rather than null.
                    dto = CreateRequestDto(content); // Create request for content without any applicable images
                    _logger.Service.LogDebug("Found no applicable images in use by content with ID {contentId}", content.ContentLink.ID);
                }
                else
                {
                    var imageIds = imagesForProvider.Select(image => image.Id).ToArray();
                    numberOfImages += imageIds.Length;
                    _logger.Service.LogDebug("There were {numberOfImages} applicable images from the \"{imageProvider}\" image provider in use by content with ID {contentId}", new object[] { imageIds.Length, teldevikImageProvider.Name, content.ContentLink.ID });

                    dto = CreateRequestDto(content, imageIds);
                }

                // A null dto means CreateRequestDto failed or could not handle this content type,
                // and this provider gets no request.
                if (dto != null)
                {
                    await ReportUsage(teldevikImageProvider, dto);
                    // Logged even when the post returned an error status, because that case only
                    // logs and does not throw.
                    _logger.Service.LogInformation("Reported {numberOfImages} applicable images from the \"{imageProvider}\" image provider in use by content with ID {contentId}", new object[] { dto.Images.Length, teldevikImageProvider.Name, content.ContentLink.ID });
                }
            }

            _logger.Service.LogDebug("Reported a total number of {numberOfImages} applicable images from Teldevik in use by content with ID {contentId}", new object[] { numberOfImages, content.ContentLink.ID });

            return numberOfImages;
        }

        /// <summary>
        /// The path is relative, so it resolves against the provider client's base address.
        /// Non-success status codes are logged, while network exceptions propagate to the caller.
        /// </summary>
        internal static async Task ReportUsage(TeldevikImageProvider teldevikImageProvider, UsageRequestDto dto)
        {
            var content = new StringContent(JsonSerializer.Serialize(dto), Encoding.UTF8, "application/json");
            var response = await teldevikImageProvider.HttpClient.PostAsync("api/treasury/v1/usage", content);
            if (!response.IsSuccessStatusCode)
                _logger.Service.LogError("Failed to report image usage to BMC");
        }
    }
}
