/*
 * Request body for one usage report, serialized under the JSON names given by its attributes;
 * Description holds the content name, while Label defaults to a fixed text.
 */
using System;
using System.Text.Json.Serialization;

namespace AdaptiveImages.Teldevik.Usage
{
    internal class UsageRequestDto
    {
        [JsonPropertyName("requestId")] 
        public string RequestId { get; set; } = DateTime.Now.Ticks.ToString();

        [JsonPropertyName("uniqueId")]
        public string ContentId { get; set; }

        [JsonPropertyName("fileIds")]
        public int[] Images { get; set; }

        [JsonPropertyName("description")]
        public string Description { get; set; }

        [JsonPropertyName("url")]
        public string Url { get; set; }

        [JsonPropertyName("label")]
        public string Label { get; set; } = "Adaptive Images";

        /// <summary>
        /// params lets callers pass no ids and get an empty array.
        /// </summary>
        public UsageRequestDto(string contentId, string description, string url, params int[] imageIds)
        {
            ContentId = contentId;
            Description = description;
            Url = url;
            Images = imageIds;
        }
    }
}
