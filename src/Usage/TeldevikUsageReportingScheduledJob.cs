/*
 * Scheduled job that reports image use for all published content whose content type has image
 * properties. It picks content types by reflecting over their model classes, lists every content
 * item of each type and passes the published ones through the same lookup and reporting calls that
 * the event handler uses. Stopping sets a flag that is checked before each item, so a stop takes
 * effect between items and never during a report. Any exception is logged and ends the run with a
 * summary of the counts reached so far.
 */
using AdaptiveImages.Helpers;
using EPiServer;
using EPiServer.Cms.Shell;
using EPiServer.Core;
using EPiServer.DataAbstraction;
using EPiServer.Logging;
using EPiServer.PlugIn;
using EPiServer.Scheduler;
using System;
using System.Collections.Generic;
using System.Linq;

namespace AdaptiveImages.Teldevik.Usage
{
    [ScheduledPlugIn(GUID = "9099456e-855d-4a44-aba2-47ba9a71699a",
                     DisplayName = "Image Usage Reporting",
                     Description =
                         "Reports image use to Teldevik/BMC. During normal operations, image use is reported automatically when content is published without need for running this scheduled job.")]
    public class TeldevikUsageReportingScheduledJob : ScheduledJobBase
    {
        private readonly IContentLoader _contentLoader;
        private readonly IContentTypeRepository _contentTypeRepository;
        private readonly IContentModelUsage _contentModelUsage;
        private readonly TeldevikSettings _teldevikSettings;
        private readonly ILogger _logger = LogManager.GetLogger(typeof(TeldevikUsageReportingScheduledJob));

        /// <summary>
        /// Set by Stop and never cleared in this class, so after a stop any later Execute on the
        /// same instance returns at its first item.
        /// </summary>
        private bool _stopSignaled;

        public TeldevikUsageReportingScheduledJob(IContentLoader contentLoader, IContentModelUsage contentModelUsage,
                                                   IContentTypeRepository contentTypeRepository,
                                                   TeldevikSettings teldevikSettings)
        {
            _contentLoader = contentLoader;
            _contentModelUsage = contentModelUsage;
            _contentTypeRepository = contentTypeRepository;
            _teldevikSettings = teldevikSettings;

            // Lets the scheduler offer a stop action, which calls Stop.
            IsStoppable = true;
        }

        #region Overrides of ScheduledJobBase

        /// <inheritdoc />
        public override void Stop()
        {
            _stopSignaled = true;
        }

        /// <inheritdoc />
        public override string Execute()
        {
            if (!_teldevikSettings.ReportImageUse)
                return "Cancelled. Image use reporting has been disabled through settings.";

            var numberOfImagesReported = 0;
            string NumberOfImagesLabel() => $"{numberOfImagesReported} {(numberOfImagesReported == 1 ? "image" : "images")}";

            var types = 0; // Number of content types found that might have image properties
            var content = 0; // Number of pieces of content reported

            try
            {
                // Matches only public properties declared exactly as SingleImage or AdaptiveImage
                // on the model class; types with no model class are skipped through the null check
                // and "== true".
                foreach (var type in _contentTypeRepository.List().Where(type => type.ModelType?.GetProperties().Any(property => property.PropertyType == typeof(Models.SingleImage) || property.PropertyType == typeof(Models.AdaptiveImage)) == true).ToList())
                {
                    types++;

                    OnStatusChanged($"Checking content of type \"{type.Name}\"...");
                    var usage = _contentModelUsage.ListContentOfContentType(type);
                    foreach (var contentUsage in usage)
                    {
                        if (_stopSignaled)
                            return $"Stopped after reporting {NumberOfImagesLabel()}.";

                        // Throws if the item cannot be loaded; the outer catch then ends the whole
                        // run, not just this item.
                        var item = _contentLoader.Get<IContent>(contentUsage.ContentLink);

                        if (item.IsPublished())
                        {
                            var imagesInUse = TeldevikUsageReporting.GetImagesInUse(item);
                            // Adds the number of image ids sent across all providers; a published
                            // item with no images still sends requests and adds 0, but it still
                            // counts toward content.
                            numberOfImagesReported += TeldevikUsageReporting.ReportUsage(item, imagesInUse)
                                                                             .GetAwaiter()
                                                                             .GetResult();
                            content++;
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                // The exception is logged; the job ends with this text as its result.
                _logger.Error("Image usage reporting failed", ex);
                return $"Failed after reporting {NumberOfImagesLabel()} from {content} content items across {types} content types.";
            }


            return $"Reported {NumberOfImagesLabel()} from {content} content items across {types} content types.";
        }

        #endregion
    }
}
