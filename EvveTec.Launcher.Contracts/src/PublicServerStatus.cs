/*
 * Immutable status record whose nullable fields stay null when the JSON omits them, so an unknown
 * value differs from zero or empty.
 */
using System.Text.Json.Serialization;

namespace EvveTec.Launcher.Contracts;

public sealed record PublicServerStatus
{
    [JsonPropertyName("online")]
    public bool Online { get; init; }

    [JsonPropertyName("playersOnline")]
    public int? PlayersOnline { get; init; }

    [JsonPropertyName("release")]
    public string? Release { get; init; }

    [JsonPropertyName("message")]
    public string? Message { get; init; }
}
