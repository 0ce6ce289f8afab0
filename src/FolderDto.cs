/*
 * One folder of the library; Parent links it to the Id of its containing folder.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Teldevik;

internal class FolderDto
{
    [JsonPropertyName("id")]
    public int Id { get; set; }

    [JsonPropertyName("parent")]
    public int Parent { get; set; }

    [JsonPropertyName("name")]
    public string? Name { get; set; }
}
