/*
 * Writes redacted log lines, fetches server status, and downloads the news feed. Log messages are
 * scrubbed of secret-like key/value pairs and appended to a daily file named by UTC date under
 * LogRoot. The status and news clients use the HttpClient they are given. The news feed is parsed
 * and validated before its raw bytes are written to the cache file from LauncherPaths.
 */
using EvveTec.Launcher.Contracts;
using System.Net.Http.Headers;
using System.Text.Json;
using System.Text.RegularExpressions;

namespace EvveTec.Launcher.Infrastructure;

public sealed partial class RedactingLogger
{
    private readonly LauncherPaths _paths;
    /// <summary>
    /// Allows one append at a time, so concurrent WriteAsync calls neither interleave nor collide
    /// on the file.
    /// </summary>
    private readonly SemaphoreSlim gate = new(1, 1);
    /// <summary>
    /// Matches a key name in any case, then ":" or "=", an optional bearer or basic scheme word,
    /// and the value up to whitespace, a comma or a semicolon.
    /// </summary>
    [GeneratedRegex("(?i)(token|authorization|api[_-]?key|password)\\s*[:=]\\s*(?:(?:bearer|basic)\\s+)?[^\\s,;]+", RegexOptions.CultureInvariant)]
    private static partial Regex SecretPattern();
    public RedactingLogger(LauncherPaths paths) => _paths = paths;
    /// <summary>
    /// The file name is recomputed on every call, so writes after UTC midnight go to a new file.
    /// </summary>
    public string CurrentLogFile => Path.Combine(_paths.LogRoot, $"launcher-{DateTime.UtcNow:yyyyMMdd}.log");
    public async Task WriteAsync(string level, string message)
    {
        // Line breaks become spaces so each entry stays on one line, and the key is kept while the
        // value is dropped: "Authorization: Bearer abc, x" becomes "Authorization=[REDACTED], x".
        var safe = SecretPattern().Replace(message.ReplaceLineEndings(" "), "$1=[REDACTED]");
        await gate.WaitAsync();
        try { await File.AppendAllTextAsync(CurrentLogFile, $"{DateTimeOffset.UtcNow:O} [{level}] {safe}{Environment.NewLine}"); }
        finally { gate.Release(); }
    }
}

public sealed class PublicStatusClient
{
    private readonly HttpClient _http;
    public PublicStatusClient(HttpClient http) => _http = http;
    public async Task<PublicServerStatus> GetAsync(Uri uri, CancellationToken token = default)
    {
        EvveTec.Launcher.Update.EndpointPolicy.EnsureSecureOrLoopback(uri);
        using var response = await _http.GetAsync(uri, token);
        response.EnsureSuccessStatusCode();
        await using var stream = await response.Content.ReadAsStreamAsync(token);
        // HTTP failures throw through EnsureSuccessStatusCode, while a body of JSON null yields an
        // offline placeholder.
        return await JsonSerializer.DeserializeAsync<PublicServerStatus>(stream, new JsonSerializerOptions { PropertyNameCaseInsensitive = true }, token) ?? new() { Online = false, Message = "Status unavailable" };
    }
}

public sealed class NewsClient
{
    private readonly HttpClient _http;
    private readonly LauncherPaths _paths;
    private static readonly JsonSerializerOptions JsonOptions = new() { PropertyNameCaseInsensitive = true };
    /// <summary>
    /// Hosts must match exactly, ignoring case, so any other subdomain is rejected.
    /// </summary>
    private static readonly string[] AllowedHosts = ["game-portal.example", "www.game-portal.example"];
    public NewsClient(HttpClient http, LauncherPaths paths) { _http = http; _paths = paths; }
    public async Task<IReadOnlyList<NewsItem>> GetLatestAsync(Uri feedUri, CancellationToken token = default)
    {
        var json = await _http.GetByteArrayAsync(feedUri, token);
        var items = Parse(json);
        Validate(items);
        // The cache is written only after parsing and validation succeed, so a bad feed never
        // replaces the last good cache.
        await File.WriteAllBytesAsync(_paths.NewsCacheFile, json, token);
        return items;
    }
    private static IReadOnlyList<NewsItem> Parse(byte[] json)
    {
        // Nesting deeper than 16 levels makes Parse throw a JsonException.
        using var doc = JsonDocument.Parse(json, new JsonDocumentOptions { MaxDepth = 16 });
        var root = doc.RootElement;
        // Accepts a bare array or an object with an "items" or "news" property, checked in that
        // order and matched case-sensitively. For example, {"news":[...]} uses the news array.
        var source = root.ValueKind == JsonValueKind.Array ? root : root.TryGetProperty("items", out var items) ? items : root.TryGetProperty("news", out var news) ? news : throw new JsonException("News feed has no items array.");
        return JsonSerializer.Deserialize<List<NewsItem>>(source.GetRawText(), JsonOptions) ?? [];
    }
    private static void Validate(IReadOnlyList<NewsItem> items)
    {
        // A feed must hold between 1 and 100 items.
        if (items.Count == 0 || items.Count > 100) throw new InvalidDataException("Unexpected news item count.");
        foreach (var item in items)
        {
            if (string.IsNullOrWhiteSpace(item.Id) || string.IsNullOrWhiteSpace(item.Title) || item.Title.Length > 180 || item.Excerpt.Length > 600) throw new InvalidDataException("Invalid news item.");
            EnsureAllowedUrl(item.Url);
            if (!string.IsNullOrWhiteSpace(item.Image)) EnsureAllowedUrl(item.Image);
        }
    }
    private static void EnsureAllowedUrl(string value)
    {
        // Relative or malformed URLs throw UriFormatException here rather than
        // InvalidDataException.
        var uri = new Uri(value, UriKind.Absolute);
        if (uri.Scheme != Uri.UriSchemeHttps || !AllowedHosts.Contains(uri.Host, StringComparer.OrdinalIgnoreCase))
            throw new InvalidDataException($"News URL is outside game-portal.example: {uri}");
    }
}
