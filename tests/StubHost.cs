using EvveTec.Launcher.Auth;
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Infrastructure;
using EvveTec.Launcher.Stubs;
using Microsoft.AspNetCore.Builder;

namespace EvveTec.Launcher.Tests;

/// <summary>
/// The stand-in servers of stubs/ on a free loopback port, serving a copy of the stand-in release,
/// with the launcher profile they write read back as the program reads it.
/// </summary>
public sealed class StubHost : IAsyncDisposable
{
    private StubHost(WebApplication app, TempFolder folder)
    {
        App = app;
        Folder = folder;
        Paths = new LauncherPaths(folder.Combine("app"), folder.Combine("data"));
        Profile = AppServices.LoadProfile(Paths);
    }

    public WebApplication App { get; }
    public TempFolder Folder { get; }
    public LauncherPaths Paths { get; }
    public LauncherProfile Profile { get; }
    public HttpClient Http { get; } = AppServices.CreateHttpClient();
    public string ReleaseFolder => Folder.Combine("release");
    public string GatewayUrl => "ws" + App.Urls.First()[4..] + "/";

    public static async Task<StubHost> StartAsync()
    {
        var folder = new TempFolder();
        var release = Path.Combine(AppContext.BaseDirectory, "release");
        foreach (var file in Directory.EnumerateFiles(release, "*", SearchOption.AllDirectories))
        {
            var copy = folder.Combine("release", Path.GetRelativePath(release, file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy)!);
            File.Copy(file, copy);
        }
        var app = StubServer.Build(["--urls", "http://127.0.0.1:0", "--release", folder.Combine("release"),
            "--profile", folder.Combine("app", "assets", "config", "launcher-profile.json")]);
        await app.StartAsync();
        return new StubHost(app, folder);
    }

    /// <summary>Signs in through the device code, opening the verification URI as the user would.</summary>
    public async Task<LauncherIdentitySession> SignInAsync(ILauncherCredentialStore? store = null)
    {
        var session = new LauncherIdentitySession(Http, Profile.IdentityApiUrl, Profile.LauncherVersion, store ?? new MemoryCredentialStore());
        Task<string>? opened = null;
        await session.SignInAsync((uri, _) => opened = Http.GetStringAsync(uri));
        Assert.Contains("Signed in", await opened!);
        return session;
    }

    public async ValueTask DisposeAsync()
    {
        await App.DisposeAsync();
        Http.Dispose();
        Folder.Dispose();
    }
}
