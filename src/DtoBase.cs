/*
 * Status and timing fields shared by every list response the API returns.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Teldevik;

internal abstract class DtoBase
{
    [JsonPropertyName("status")]
    public int Status { get; set; }

    [JsonPropertyName("milliseconds")]
    public int Milliseconds { get; set; }
}
