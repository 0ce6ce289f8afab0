/*
 * An image reference as a numeric id plus the provider name that ReportUsage groups requests by.
 */
namespace AdaptiveImages.Teldevik.Usage
{
    /// <summary>
    /// Represents a Teldevik image in use by a content or block. The image can be included in multiple properties.
    /// </summary>
    internal class TeldevikImage
    {
        public TeldevikImage(int imageId, string imageProviderName)
        {
            Id = imageId;
            Provider = imageProviderName;
        }
        public int Id { get; set; }
        public string Provider { get; set; }
    }
}
