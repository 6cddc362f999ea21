/*
 * Builds the shared HTTP client, loads the launcher profile, and opens external links. The profile
 * is read from a JSON file under the application root when that file exists. Otherwise a built-in
 * profile is used, with its manifest and status URLs taken from environment variables. Links are
 * handed to the operating system shell only after a scheme check.
 */
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Update;
using System.Diagnostics;
using System.Net.Http.Headers;
using System.Reflection;
using System.Text.Json;

namespace EvveTec.Launcher.Infrastructure;

public static class AppServices
{
    public static HttpClient CreateHttpClient()
    {
        // The 10 s connect limit bounds TCP setup alone, and the 10 min pooled lifetime recycles
        // connections so long-lived clients pick up DNS changes.
        var handler = new SocketsHttpHandler { AutomaticDecompression = System.Net.DecompressionMethods.All, ConnectTimeout = TimeSpan.FromSeconds(10), PooledConnectionLifetime = TimeSpan.FromMinutes(10) };
        // The 35 s timeout caps each request as a whole and sits above the 10 s connect limit.
        var client = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(35) };
        client.DefaultRequestHeaders.UserAgent.ParseAdd("EvveTec-Launcher/2.0");
        return client;
    }
    public static LauncherProfile LoadProfile(LauncherPaths paths)
    {
        var file = Path.Combine(paths.AppRoot, "assets", "config", "launcher-profile.json");
        if (File.Exists(file))
        {
            var value = JsonSerializer.Deserialize<LauncherProfile>(File.ReadAllText(file), new JsonSerializerOptions { PropertyNameCaseInsensitive = true });
            if (value is not null) return string.IsNullOrWhiteSpace(value.IdentityApiUrl) ? value with { IdentityApiUrl = value.WebsiteUrl.TrimEnd('/') + "/api/v1/launcher/" } : value;
        }
        // The version comes from the entry assembly, or "2.0.0" when that is unavailable, and
        // unset environment variables become empty strings.
        return new LauncherProfile(1, Assembly.GetEntryAssembly()?.GetName().Version?.ToString() ?? "2.0.0", Environment.GetEnvironmentVariable("L2AI_MANIFEST_URL") ?? "", "https://game-portal.example/news/feed.json", Environment.GetEnvironmentVariable("L2AI_STATUS_URL") ?? "", "https://game-portal.example", "https://discord.gg/example-invite", "https://t.me/example_channel", null, "https://game-portal.example/api/v1/launcher/");
    }
    public static void OpenExternal(string url)
    {
        var uri = new Uri(url, UriKind.Absolute);
        if (uri.Scheme is not ("https" or "mailto")) throw new InvalidOperationException("Only HTTPS and mailto links are allowed.");
        Process.Start(new ProcessStartInfo(uri.AbsoluteUri) { UseShellExecute = true });
    }
}
