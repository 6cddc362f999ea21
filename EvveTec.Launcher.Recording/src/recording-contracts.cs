/*
 * Declares recording data types: recorder states, a clip description, a named event with a JSON
 * payload, and an exception for worker failures.
 */
using System.Text.Json;

namespace EvveTec.Launcher.Recording;

public enum RecorderState
{
    Unavailable,
    Initializing,
    Ready,
    Countdown,
    Starting,
    Recording,
    Finalizing,
    Exporting,
    Error,
    Stopped,
}

public sealed record RecordedClip(string Path, string FileName, double DurationSeconds, int Width, int Height, long SizeBytes, string SaveMode, string VoiceMode, string VoicePackId, bool VoiceFallbackUsed)
{
    /// <summary>
    /// Binary megabytes: 5,242,880 bytes gives 5.0; the d suffix keeps the division fractional.
    /// </summary>
    public double SizeMegabytes => SizeBytes / 1024d / 1024d;
}

public sealed record RecorderEvent(string Name, JsonElement Payload);

public sealed class RecorderWorkerException : Exception
{
    public RecorderWorkerException(string message) : base(message) { }
}
