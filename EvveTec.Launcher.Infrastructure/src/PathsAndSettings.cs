/*
 * Resolves the launcher's directories and persists user settings. LauncherPaths fixes the
 * application root and splits a per-user data root into state, cache and logs folders. It creates
 * all three folders on construction, so other classes can write to them without checking first.
 * SettingsStore loads settings with fallback to defaults and normalizes every value it returns. It
 * saves settings through a temporary file, and the voice token is never written.
 */
using EvveTec.Launcher.Contracts;
using System.Net.Http.Headers;
using System.Text.Json;

namespace EvveTec.Launcher.Infrastructure;

public sealed class LauncherPaths
{
    public string AppRoot { get; }
    public string StateRoot { get; }
    public string CacheRoot { get; }
    public string LogRoot { get; }
    public string SettingsFile => Path.Combine(StateRoot, "settings.json");
    public string NewsCacheFile => Path.Combine(CacheRoot, "news-feed.json");

    public LauncherPaths(string? appRoot = null, string? dataRoot = null)
    {
        // A relative appRoot is resolved against the current directory.
        AppRoot = Path.GetFullPath(appRoot ?? AppContext.BaseDirectory);
        // When dataRoot is null, data goes under the user's local application data folder.
        var root = dataRoot ?? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "EvveTec", "Launcher");
        StateRoot = Path.Combine(root, "state"); CacheRoot = Path.Combine(root, "cache"); LogRoot = Path.Combine(root, "logs");
        Directory.CreateDirectory(StateRoot); Directory.CreateDirectory(CacheRoot); Directory.CreateDirectory(LogRoot);
    }
}

public sealed class SettingsStore
{
    private static readonly JsonSerializerOptions JsonOptions = new() { WriteIndented = true, PropertyNameCaseInsensitive = true };
    private readonly LauncherPaths _paths;
    public SettingsStore(LauncherPaths paths) => _paths = paths;
    public async Task<LauncherSettings> LoadAsync(CancellationToken token = default)
    {
        try
        {
            if (!File.Exists(_paths.SettingsFile)) return Defaults();
            await using var stream = File.OpenRead(_paths.SettingsFile);
            var value = await JsonSerializer.DeserializeAsync<LauncherSettings>(stream, JsonOptions, token);
            return value is null ? Defaults() : Sanitize(value);
        }
        catch (JsonException) { return Defaults(); }
    }
    public async Task SaveAsync(LauncherSettings settings, CancellationToken token = default)
    {
        // VoiceToken is blanked so it is never persisted.
        var safe = Sanitize(settings) with { VoiceToken = "" };
        var temp = _paths.SettingsFile + ".tmp";
        await File.WriteAllTextAsync(temp, JsonSerializer.Serialize(safe, JsonOptions), token);
        // Writing to a temporary file and then moving it over the target leaves the old settings
        // intact if the write fails partway.
        File.Move(temp, _paths.SettingsFile, true);
    }
    private LauncherSettings Defaults() => new() { ClientRoot = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.UserProfile), "Games", "Lineage 2 AI"), Language = "EN", AutoCheckUpdates = true };
    private LauncherSettings Sanitize(LauncherSettings value)
    {
        var root = string.IsNullOrWhiteSpace(value.ClientRoot) ? Defaults().ClientRoot : Path.GetFullPath(value.ClientRoot);
        // Only the listed codes are kept, uppercased: "de" becomes "DE" and "XX" becomes "EN".
        var language = value.Language.ToUpperInvariant() is "EN" or "LT" or "IT" or "DE" or "EE" or "FR" or "ES" or "PL" or "RU" or "LV" or "UK" ? value.Language.ToUpperInvariant() : "EN";
        // Values are clamped into range, so an InputGain of 5 becomes 3 and an OutputVolume of
        // -0.2 becomes 0.
        return value with { ClientRoot = root, Language = language, InputGain = Math.Clamp(value.InputGain, 0.1f, 3f), OutputVolume = Math.Clamp(value.OutputVolume, 0f, 1f), ObsWebSocketUrl = SanitizeObsUrl(value.ObsWebSocketUrl) };
    }
    private static string SanitizeObsUrl(string value) => Uri.TryCreate(value, UriKind.Absolute, out var uri) && uri.IsLoopback && uri.Scheme is "ws" or "wss" ? uri.AbsoluteUri : "ws://127.0.0.1:4455/";
}

public class LauncherContext { }
