namespace EvveTec.Launcher.Contracts;

/// <summary>Accessibility block of the cloud preferences.</summary>
public sealed record CloudAccessibility(bool ReducedMotion, bool Subtitles);

/// <summary>
/// The cloud preference summary. <c>Language</c> is kept as a raw string.
/// </summary>
public sealed record CloudPreferences(
    string Language,
    int? ActiveCharacterId,
    string VoiceLanguage,
    bool Notifications,
    string StreamerTitleTemplate,
    CloudAccessibility Accessibility);
