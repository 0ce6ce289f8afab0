/*
 * Subscribes to content publish, move and delete events and, for each event, reports which media
 * bank images the affected content uses. Handlers are attached in StartAsync and detached in
 * StopAsync, each only while AddonSettings.Enabled is true, so detaching depends on the flag still
 * being on at stop. The handler blocks until every provider has been sent a request, and logs a
 * failed report rather than failing the event. Content that is not live published is reported with
 * an empty image list, so each provider still receives a request for it.
 */
using AdaptiveImages.Configuration;
using AdaptiveImages.Models;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.Logging;
using Microsoft.Extensions.Hosting;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace AdaptiveImages.Teldevik.Usage
{
    internal class TeldevikUsageHostedService : IHostedService
    {
        private readonly IContentEvents _contentEvents;
        private readonly IHostEnvironment _environment;
        private readonly TeldevikSettings _teldevikSettings;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(TeldevikUsageHostedService));

        public TeldevikUsageHostedService(IContentEvents contentEvents, IHostEnvironment environment, TeldevikSettings teldevikSettings)
        {
            _contentEvents = contentEvents;
            _environment = environment;
            _teldevikSettings = teldevikSettings;
        }

        #region Implementation of IHostedService

        public Task StartAsync(CancellationToken cancellationToken)
        {
            if (AddonSettings.Enabled)
            {
                _contentEvents.PublishedContent += OnReportImageUse;
                _contentEvents.MovedContent += OnReportImageUse;
                _contentEvents.DeletedContent += OnReportImageUse;

                _logger.Debug("Attached event handler for reporting image usage to BMC");
            }
            return Task.CompletedTask;
        }

        public Task StopAsync(CancellationToken cancellationToken)
        {
            if (AddonSettings.Enabled)
            {
                _contentEvents.PublishedContent -= OnReportImageUse;
                _contentEvents.MovedContent -= OnReportImageUse;
                _contentEvents.DeletedContent -= OnReportImageUse;
            }
            return Task.CompletedTask;
        }

        #endregion

        private void OnReportImageUse(object sender, ContentEventArgs e)
        {
            // Events for content that is moved to the trash or deleted always report an empty list.
            bool ContentIsPublished(IContent content)
            {
                // Don't bother checking content that is deleted or in the trash
                if (content.IsDeleted || content.ParentLink.CompareToIgnoreWorkID(ContentReference.WasteBasket))
                    return false;

                return content is PageData pageContent ? pageContent.CheckPublishedStatus(PagePublishedStatus.Published) : content.IsPublished();
            }

            if (_teldevikSettings.ReportImageUse)
            {
                // Stays null unless the content passes the check and is coalesced to an empty
                // sequence before reporting.
                IEnumerable<TeldevikImage>? imagesInUse = null;

                if (ContentIsPublished(e.Content))
                {
                    imagesInUse = TeldevikUsageReporting.GetImagesInUse(e.Content);
                }


                // GetImagesInUse returns a lazy iterator, so each Count() here repeats the whole
                // property lookup, and ReportUsage enumerates it again.
                _logger.Debug($@"Reporting {imagesInUse?.Count() ?? 0} {(imagesInUse != null && imagesInUse.Count() == 1 ? "image" : "images")} in use by content ""{e.Content.Name}"" ({e.ContentLink.ID})...");
                // Waits synchronously because content event handlers are void; an exception from
                // the HTTP calls is logged, so that it does not fail the editor's operation.
                try
                {
                    TeldevikUsageReporting.ReportUsage(e.Content, imagesInUse ?? Enumerable.Empty<TeldevikImage>())
                        .GetAwaiter()
                        .GetResult();
                }
                catch (Exception ex)
                {
                    _logger.Error($"Failed to report image use by content \"{e.Content.Name}\" ({e.ContentLink.ID})", ex);
                }
            }
            else
            {
                _logger.Warning("Image use reporting disabled through settings");
            }
        }
    }
}
