/*
 * Checks the settings store and the log writer on a temporary data folder. Saved settings are
 * normalised and never keep the voice token, broken JSON loads defaults, and logged secrets are
 * redacted.
 */
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Infrastructure;

namespace EvveTec.Launcher.Tests;

public class InfrastructureTests
{
    [Fact]
    public async Task SettingsAreSanitisedAndKeepNoVoiceToken()
    {
        using var data = new TempFolder();
        var paths = new LauncherPaths(data.Path, data.Path);
        var store = new SettingsStore(paths);
        await store.SaveAsync(new LauncherSettings
        {
            ClientRoot = data.Combine("game", "..", "client"), Language = "de", VoiceToken = "voice-secret",
            InputGain = 9, OutputVolume = -1, ObsWebSocketUrl = "ws://obs.example:4455", MicrophoneDevice = 2,
        });

        Assert.DoesNotContain("voice-secret", File.ReadAllText(paths.SettingsFile));
        var loaded = await store.LoadAsync();
        // The .. segment in ClientRoot is resolved away on save or load.
        Assert.Equal(data.Combine("client"), loaded.ClientRoot);
        // Values come back normalised: language upper-cased, gain 9 clamped to 3, volume -1 to 0,
        // ObsWebSocketUrl reduced to loopback with its port, and the token empty.
        Assert.Equal(("DE", "", 3f, 0f, "ws://127.0.0.1:4455/", 2), (loaded.Language, loaded.VoiceToken, loaded.InputGain, loaded.OutputVolume, loaded.ObsWebSocketUrl, loaded.MicrophoneDevice));

        File.WriteAllText(paths.SettingsFile, "{ broken");
        var defaults = await store.LoadAsync();
        Assert.Equal(-1, defaults.MicrophoneDevice);
        Assert.EndsWith(Path.Combine("Games", "Lineage 2 AI"), defaults.ClientRoot);
    }

    [Fact]
    public async Task LoggerRedactsSecrets()
    {
        using var data = new TempFolder();
        var logger = new RedactingLogger(new LauncherPaths(data.Path, data.Path));
        await logger.WriteAsync("ERROR", "refresh failed: token=abc123, Authorization: Bearer xyz password = hunter2\nnext line");

        var log = File.ReadAllText(logger.CurrentLogFile);
        // Each value is replaced, the Authorization colon becomes an equals sign, and the newline
        // becomes a space, so the entry stays on one line.
        Assert.Contains("[ERROR] refresh failed: token=[REDACTED], Authorization=[REDACTED] password=[REDACTED] next line", log);
        Assert.DoesNotContain("abc123", log);
        Assert.DoesNotContain("hunter2", log);
        Assert.DoesNotContain("xyz", log);
    }
}
