/*
 * List response holding the flat folder list that the provider builds into a tree.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Teldevik;

internal class FoldersDto: DtoBase
{
    [JsonPropertyName("folders")]
    public FolderDto[]? Folders { get; set; }
}
