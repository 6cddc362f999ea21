/*
 * Immutable voice settings read from JSON; omitted properties keep their initializers, so JSON
 * holding only websocketUrl yields pairing mode "auto", key "LeftShift" and sample rate 16000.
 */
using System.Text.Json.Serialization;

namespace EvveTec.Launcher.Contracts;

public sealed record VoiceSettings
{
    [JsonPropertyName("websocketUrl")]
    public string WebsocketUrl { get; init; } = "";

    [JsonPropertyName("healthUrl")]
    public string HealthUrl { get; init; } = "";

    [JsonPropertyName("pairingMode")]
    public string PairingMode { get; init; } = "auto";

    [JsonPropertyName("pushToTalkKey")]
    public string PushToTalkKey { get; init; } = "LeftShift";

    [JsonPropertyName("sampleRate")]
    public int SampleRate { get; init; } = 16000;
}
