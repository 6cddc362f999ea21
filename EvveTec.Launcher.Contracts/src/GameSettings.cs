/*
 * Immutable settings bound to JSON through the attribute names; any property missing from the JSON
 * keeps its initializer, so host and gateway stay empty strings.
 */
using System.Text.Json.Serialization;

namespace EvveTec.Launcher.Contracts;

public sealed record GameSettings
{
    [JsonPropertyName("host")]
    public string Host { get; init; } = "";

    [JsonPropertyName("loginPort")]
    public int LoginPort { get; init; } = 2106;

    [JsonPropertyName("executable")]
    public string Executable { get; init; } = "system/L2.exe";

    [JsonPropertyName("arguments")]
    public string Arguments { get; init; } = "";

    [JsonPropertyName("transportGateway")]
    public string TransportGateway { get; init; } = "";
}
