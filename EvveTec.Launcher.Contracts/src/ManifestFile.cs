/*
 * Immutable JSON-mapped entry carrying a file's size, SHA-256 text and URL; missing strings stay
 * empty and missing numbers, including the tick count, stay zero.
 */
using System.Text.Json.Serialization;

namespace EvveTec.Launcher.Contracts;

public sealed record ManifestFile
{
    [JsonPropertyName("path")]
    public string Path { get; init; } = "";

    [JsonPropertyName("size")]
    public long Size { get; init; }

    [JsonPropertyName("sha256")]
    public string Sha256 { get; init; } = "";

    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("sourceLastWriteUtcTicks")]
    public long SourceLastWriteUtcTicks { get; init; }
}
