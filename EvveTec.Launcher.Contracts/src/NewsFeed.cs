/*
 * A feed deserializes as a wrapper around a list of immutable item records whose JSON names come
 * from the attributes.
 */
using System;
using System.Collections.Generic;
using System.Text.Json.Serialization;

namespace EvveTec.Launcher.Contracts;

/// <summary>
/// As a positional record, a feed whose JSON lacks "items" gets null for the list, not an empty
/// one.
/// </summary>
public sealed record NewsFeed(
    [property: JsonPropertyName("items")] IReadOnlyList<NewsItem> Items);

public sealed record NewsItem
{
    [JsonPropertyName("id")]
    public string Id { get; init; } = "";

    [JsonPropertyName("title")]
    public string Title { get; init; } = "";

    [JsonPropertyName("excerpt")]
    public string Excerpt { get; init; } = "";

    [JsonPropertyName("url")]
    public string Url { get; init; } = "";

    [JsonPropertyName("image")]
    public string Image { get; init; } = "";

    /// <summary>
    /// A missing publishedAt leaves the default DateTimeOffset value.
    /// </summary>
    [JsonPropertyName("publishedAt")]
    public DateTimeOffset PublishedAt { get; init; }
}
