/*
 * Immutable records describe a capture source, one recording's settings and a voice pack, with
 * only alias properties and display text added.
 */
namespace EvveTec.Launcher.Recording;

public sealed record CaptureSourceInfo(
    string Key,
    string Label,
    string Kind,
    int Left,
    int Top,
    int Width,
    int Height,
    string ProcessName,
    bool IsLineage2)
{
    public string Name => Label;
    /// <summary>
    /// Overriding ToString replaces the record's generated member listing, so string formatting
    /// shows just the label.
    /// </summary>
    public override string ToString() => Label;
}

public sealed record RecordingOptions(
    string SourceKey,
    string FormatKey,
    int DurationSeconds,
    int Fps,
    bool IncludeCursor,
    bool RecordMicrophone,
    bool RecordSystemAudio,
    string VoicePreset,
    string VideoQuality,
    bool SmartSave,
    bool CharacterVoiceEnabled,
    string CharacterVoicePackId,
    bool PreserveDryMicrophone,
    string OutputDir);

public sealed record VoicePackInfo(
    string Id,
    string Name,
    string Description,
    string Engine,
    bool Available,
    string AvailabilityDetail,
    bool IsDiagnostic,
    string License,
    string RightsHolder)
{
    /// <summary>
    /// Label and Detail alias Name and AvailabilityDetail, giving this record the same Label
    /// property CaptureSourceInfo exposes.
    /// </summary>
    public string Label => Name;
    public string Detail => AvailabilityDetail;
    public override string ToString() => Name;
}
