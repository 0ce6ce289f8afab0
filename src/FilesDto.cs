/*
 * List response holding file entries, used for both single lookups and searches.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Teldevik;

internal class FilesDto: DtoBase
{
    [JsonPropertyName("files")]
    public FileDto[]? Files { get; set; }
}
