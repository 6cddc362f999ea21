/*
 * Declares the plain data types the launcher's components exchange: enums for launcher stages and
 * device authorization outcomes, a settings record with defaults, and positional records for
 * progress reports, scan results and diagnostic checks.
 */
using System.Text.Json.Serialization;

namespace EvveTec.Launcher.Contracts;

public enum LauncherStage
{
    Starting,
    Checking,
    Ready,
    UpdateAvailable,
    Updating,
    Repairing,
    Launching,
    Error,
    Idle,
    LoadingManifest,
    NeedsInstall,
    Installing,
    Downloading,
    Completed,
    Running
}

public enum DeviceAuthorizationState
{
    Pending,
    SlowDown,
    Approved,
    Denied,
    Expired,
    Failed
}

/// <summary>
/// Every property has an initializer, so a settings object built with no values already holds
/// defaults, and init-only setters mean changes come from with-expressions that produce new
/// instances.
/// </summary>
public sealed record LauncherSettings
{
    public string ClientRoot { get; init; } = "";
    public bool ClientRootConfirmed { get; init; }
    public bool ClientSetupCompleted { get; init; }
    public string RecorderOutputDirectory { get; init; } = "";
    public string Language { get; init; } = "EN";
    public string VoiceToken { get; init; } = "";
    public int MicrophoneDevice { get; init; } = -1;
    public int OutputDevice { get; init; } = -1;
    public float InputGain { get; init; } = 1.0f;
    public float OutputVolume { get; init; } = 0.9f;
    public bool AutoCheckUpdates { get; init; } = true;
    public bool AutoConnectVoice { get; init; } = true;
    public string ObsWebSocketUrl { get; init; } = "ws://127.0.0.1:4455";
}

/// <summary>
/// Percent and both byte counts default to zero, so a stage change can be reported with only a
/// stage and message.
/// </summary>
public sealed record LauncherProgress(LauncherStage Stage, string Message, double Percent = 0, long CompletedBytes = 0, long TotalBytes = 0);

public sealed record ScanResult(IReadOnlyList<ManifestFile> ChangedFiles, IReadOnlyList<string> DeleteFiles, long ChangedBytes);

public sealed record DiagnosticCheck(string Name, bool Passed, string Detail, TimeSpan Duration);
