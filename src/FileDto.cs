/*
 * Maps one file entry of the API's JSON onto C# properties, renaming several fields.
 */
using System.Text.Json.Serialization;

namespace AdaptiveImages.Teldevik;

internal class FileDto
{
    /// <summary>
    /// Numeric here; the provider turns it into the string asset ID used for lookups and caching.
    /// </summary>
    [JsonPropertyName("id")]
    public int Id { get; set; }

    /// <summary>
    /// The user title of the file if specified, filename otherwise.
    /// </summary>
    [JsonPropertyName("documentTitle")]
    public string? Name { get; set; }

    [JsonPropertyName("description")]
    public string? Description { get; set; }

    [JsonPropertyName("copyrightNotice")]
    public string? Copyright { get; set; }

    [JsonPropertyName("keywords")]
    public string[]? Keywords { get; set; }

    /// <summary>
    /// Part before the dot is Javascript web-safe, actual filename shouldn't be used for copies (or even as a path).
    /// </summary>
    [JsonPropertyName("filename")]
    public string? Filename { get; set; }

    [JsonPropertyName("preview")]
    public string? Preview { get; set; }

    /// <summary>
    /// Becomes the asset's download URL, fetched later with the same credential handling as other
    /// requests.
    /// </summary>
    [JsonPropertyName("url")]
    public string? Url { get; set; }

    /// <summary>
    /// Size and pixel dimensions stay zero when the JSON omits them.
    /// </summary>
    [JsonPropertyName("fileSize")]
    public int Filesize { get; set; }

    [JsonPropertyName("pxWidth")]
    public int Width { get; set; }

    [JsonPropertyName("pxHeight")]
    public int Height { get; set; }
}
