/*
 * Maps one JSON manifest entry, with its path, size, SHA-256 hash and url, onto an immutable
 * record.
 */
using System.Text.Json.Serialization;

namespace DravaRa.Launcher.Models;

public sealed record ManifestFile(
    [property: JsonPropertyName("path")] string Path,
    [property: JsonPropertyName("size")] long Size,
    [property: JsonPropertyName("sha256")] string Sha256)
{
    /// <summary>
    /// An entry whose JSON has no url key keeps the empty string instead of null.
    /// </summary>
    [JsonPropertyName("url")]
    public string Url { init; get; } = string.Empty;
}
