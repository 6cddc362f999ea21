/*
 * Validates game folders, tracks launcher progress through a fixed table of allowed stage changes,
 * and starts the game process. SafePath underlies both the folder check and the launch: a relative
 * path is normalized, resolved against a root, and refused if it leaves that root or passes
 * through a reparse point. LauncherStateMachine holds the single shared Current progress value and
 * raises Changed after each accepted move. ProcessSafety detects a running game and starts the
 * executable, retrying through the shell when Windows asks for elevation.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Linq;
using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Core;

public class LauncherPlaceholder { }

public static class ClientLocationPolicy
{
    /// <summary>
    /// Checks run in order (non-blank, exists, not a drive root, then either contains system\L2.exe
    /// or is empty) and the first failure throws InvalidOperationException with a message meant for
    /// the user; on success the full path is returned.
    /// </summary>
    public static string Validate(string? input, bool existingClient)
    {
        if (string.IsNullOrWhiteSpace(input)) throw new InvalidOperationException("Choose a game folder.");

        var normalized = Path.GetFullPath(input);
        if (!Directory.Exists(normalized))
            throw new InvalidOperationException("The selected folder does not exist.");

        var root = Path.GetPathRoot(normalized);
        // Trimming the separator makes "C:\" and its root both "C:" so they match, while
        // "C:\Games" stays different; the comparison ignores case.
        if (string.Equals(
            normalized.TrimEnd(Path.DirectorySeparatorChar),
            root?.TrimEnd(Path.DirectorySeparatorChar),
            StringComparison.OrdinalIgnoreCase))
        {
            throw new InvalidOperationException("Choose a game folder, not a whole drive.");
        }

        // Resolved for new installs too, so SafePath's escape and reparse-point checks cover the
        // chosen folder either way; a missing system\L2.exe does not fail this call.
        var executable = SafePath.ResolveInside(normalized, Path.Combine("system", "L2.exe"));
        if (existingClient && !File.Exists(executable))
            throw new InvalidOperationException("The selected folder does not contain system\\L2.exe.");

        if (!existingClient && Directory.EnumerateFileSystemEntries(normalized).Any())
            throw new InvalidOperationException("Choose an empty folder for a new installation.");

        return normalized;
    }
}

/// <summary>
/// Calls the delegate synchronously on the reporting thread, unlike Progress&lt;T&gt;, which posts
/// to the synchronization context captured at construction.
/// </summary>
public sealed class ImmediateProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

public sealed class LauncherStateMachine
{
    /// <summary>
    /// Maps each stage to the stages it may move to; a stage with no entry cannot move anywhere
    /// else. Running may only return to Ready, and Error recovers only to Ready, Repairing or
    /// NeedsInstall.
    /// </summary>
    private static readonly IReadOnlyDictionary<LauncherStage, LauncherStage[]> Allowed =
        new Dictionary<LauncherStage, LauncherStage[]>
        {
            [LauncherStage.Idle] =
            [
                LauncherStage.LoadingManifest, LauncherStage.Ready, LauncherStage.Error,
                LauncherStage.Installing, LauncherStage.Repairing
            ],
            [LauncherStage.LoadingManifest] =
                [LauncherStage.Ready, LauncherStage.NeedsInstall, LauncherStage.Error],
            [LauncherStage.Ready] =
                [LauncherStage.Checking, LauncherStage.Downloading, LauncherStage.Starting, LauncherStage.Running],
            [LauncherStage.NeedsInstall] = [LauncherStage.Installing, LauncherStage.Error],
            [LauncherStage.Checking] =
                [LauncherStage.Ready, LauncherStage.Downloading, LauncherStage.Error],
            [LauncherStage.Downloading] =
                [LauncherStage.Downloading, LauncherStage.Repairing, LauncherStage.Completed, LauncherStage.Error],
            [LauncherStage.Installing] = [LauncherStage.Downloading, LauncherStage.Completed, LauncherStage.Error],
            [LauncherStage.Repairing] = [LauncherStage.Downloading, LauncherStage.Completed, LauncherStage.Error],
            [LauncherStage.Completed] = [LauncherStage.Ready, LauncherStage.Starting, LauncherStage.Error],
            [LauncherStage.Starting] = [LauncherStage.Running, LauncherStage.Error],
            [LauncherStage.Running] = [LauncherStage.Ready],
            [LauncherStage.Error] = [LauncherStage.Ready, LauncherStage.Repairing, LauncherStage.NeedsInstall],
        };

    public LauncherProgress Current { get; private set; } = new(LauncherStage.Idle, "Starting launcher", 0, 0, 0);
    public event EventHandler<LauncherProgress>? Changed;

    /// <summary>
    /// A move within the same stage skips the table lookup, which is how Report updates text and
    /// counts without a transition. An invalid move throws before Current changes; a valid one
    /// clamps Percent, so 150 becomes 100 and -5 becomes 0, and Changed fires after Current is set
    /// so handlers see the new value.
    /// </summary>
    public void MoveTo(LauncherProgress next)
    {
        if (Current.Stage != next.Stage &&
            (!Allowed.TryGetValue(Current.Stage, out var valid) || !valid.Contains(next.Stage)))
        {
            throw new InvalidOperationException($"Invalid launcher state transition: {Current.Stage} -> {next.Stage}");
        }

        Current = next with { Percent = Math.Clamp(next.Percent, 0, 100) };
        Changed?.Invoke(this, Current);
    }

    /// <summary>
    /// Always reuses the current stage, so it can never throw for an invalid transition.
    /// </summary>
    public void Report(string message, double percent, long completed = 0, long total = 0) =>
        MoveTo(new LauncherProgress(Current.Stage, message, percent, completed, total));
}

public static class ProcessSafety
{
    /// <summary>
    /// Win32 error codes for "requires elevation" and for a cancelled elevation prompt.
    /// </summary>
    private const int ERROR_ELEVATION_REQUIRED = 740;
    private const int ERROR_CANCELLED = 1223;

    private static readonly string[] GameNames = ["L2", "L2.bin"];

    public static bool IsGameRunning()
    {
        // Only ".exe" is left out of a process name, so L2.exe runs as "L2" and L2.bin as "L2.bin".
        return GameNames.Any(name => Process.GetProcessesByName(name).Length > 0);
    }

    public static Process LaunchGame(string clientRoot, GameSettings game)
    {
        // Resolving through SafePath keeps a configured executable path from pointing outside the
        // client folder.
        var executable = SafePath.ResolveInside(clientRoot, game.Executable);
        if (!File.Exists(executable)) throw new FileNotFoundException("Game executable is missing. Run Repair first.", executable);
        // Configured arguments replace the default entirely; without them a host value of "login"
        // yields "IP=login".
        var arguments = string.IsNullOrWhiteSpace(game.Arguments) ? "IP=" + game.Host : game.Arguments;
        var info = new ProcessStartInfo
        {
            FileName = executable,
            Arguments = arguments,
            WorkingDirectory = Path.GetDirectoryName(executable)!,
            UseShellExecute = false,
        };
        return StartWithElevationFallback(info, Process.Start);
    }

    // Windows requires elevation when an executable carries a UAC manifest. If a
    // direct create fails with "The requested operation requires elevation",
    // retry once through the shell, which displays the standard elevation prompt.
    internal static Process StartWithElevationFallback(ProcessStartInfo info, Func<ProcessStartInfo, Process?> start)
    {
        try
        {
            return start(info) ?? throw new InvalidOperationException("The game process could not be started.");
        }
        catch (Win32Exception ex) when (ex.NativeErrorCode == ERROR_ELEVATION_REQUIRED)
        {
            // The caller's ProcessStartInfo is changed in place, so after a retry it keeps shell
            // execute and the runas verb.
            info.UseShellExecute = true;
            info.Verb = "runas";
            try
            {
                return start(info) ?? throw new InvalidOperationException("The game process could not be started.");
            }
            catch (Win32Exception cancelled) when (cancelled.NativeErrorCode == ERROR_CANCELLED)
            {
                // Cancelling the prompt becomes a readable error with the Win32Exception kept as
                // the inner exception; any other failure on the retry propagates as is.
                throw new InvalidOperationException(
                    "The game requires administrator permission. Approve the Windows prompt to play.", cancelled);
            }
        }
    }
}

public static class ReleaseChannelPolicy
{
    /// <summary>
    /// Returns null when a download service is available; any non-blank URL counts, with no format
    /// check.
    /// </summary>
    public static string? GetUnavailableReason(LauncherProfile profile) =>
        string.IsNullOrWhiteSpace(profile.UpdateManifestUrl)
            ? "Game download service is not configured yet. Please try again later."
            : null;
}

public static class SafePath
{
    public static string NormalizeRelative(string path)
    {
        if (string.IsNullOrWhiteSpace(path)) throw new InvalidDataException("Empty relative path.");
        // Both slash styles become the platform separator before any check, so "a/b" and "a\b" are
        // treated alike.
        var normalized = path.Replace('/', Path.DirectorySeparatorChar).Replace('\\', Path.DirectorySeparatorChar);
        // Rejecting every colon blocks drive-relative forms like "C:x" as well as NTFS stream
        // names like "file:stream".
        if (Path.IsPathRooted(normalized) || normalized.Contains(':') || normalized.IndexOf('\0') >= 0)
            throw new InvalidDataException("Unsafe relative path: " + path);
        var parts = normalized.Split(Path.DirectorySeparatorChar, StringSplitOptions.RemoveEmptyEntries);
        // Empty segments are dropped, so "a//b/" becomes a\b on Windows, but "." and ".." are
        // refused rather than resolved, so "a/../b" throws.
        if (parts.Length == 0 || parts.Any(x => x is "." or "..")) throw new InvalidDataException("Unsafe relative path: " + path);
        return Path.Combine(parts);
    }

    public static string ResolveInside(string root, string relative)
    {
        // Appending one separator makes the prefix test exact: with root C:\Game\, a result in
        // C:\Game2\x does not start with it.
        var absoluteRoot = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
        var result = Path.GetFullPath(Path.Combine(absoluteRoot, NormalizeRelative(relative)));
        if (!result.StartsWith(absoluteRoot, StringComparison.OrdinalIgnoreCase)) throw new InvalidDataException("Path escapes root: " + relative);
        RejectReparsePoints(result);
        return result;
    }

    /// <summary>
    /// Builds the path one segment at a time from the drive root, so folders above the managed root
    /// are checked too. Missing segments are skipped, letting paths that do not exist yet pass,
    /// while the InvalidDataException is not caught here and reaches the caller.
    /// </summary>
    private static void RejectReparsePoints(string path)
    {
        var current = Path.GetPathRoot(path);
        if (current is null) throw new InvalidDataException("Path root is missing.");
        var parts = path.Substring(current.Length).Split([Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar], StringSplitOptions.RemoveEmptyEntries);
        foreach (var part in parts)
        {
            current = Path.Combine(current, part);
            try
            {
                if ((File.GetAttributes(current) & FileAttributes.ReparsePoint) != 0) throw new InvalidDataException("Reparse points are not allowed in a managed path.");
            }
            catch (FileNotFoundException) { }
            catch (DirectoryNotFoundException) { }
        }
    }
}
