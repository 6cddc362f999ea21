/*
 * Exercises core pieces with no network. It covers the state machine's allowed moves and percent
 * clamping, and relative path checks that refuse escapes and links. It also covers the rules for a
 * chosen client folder, launching the game executable with its arguments, and retrying a start
 * through the shell with the runas verb.
 */
using System.ComponentModel;
using System.Diagnostics;
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Core;

namespace EvveTec.Launcher.Tests;

public class CoreTests
{
    [Fact]
    public void StateMachineAllowsTableMovesOnlyAndClampsPercent()
    {
        var machine = new LauncherStateMachine();
        var seen = new List<LauncherStage>();
        // Changed fires for each accepted MoveTo or Report, so seen holds only the calls that
        // succeeded.
        machine.Changed += (_, progress) => seen.Add(progress.Stage);

        machine.MoveTo(new(LauncherStage.LoadingManifest, "Loading"));
        machine.MoveTo(new(LauncherStage.Ready, "Ready"));
        // The table has no move from Ready to Installing, so this throws and raises no event.
        Assert.Throws<InvalidOperationException>(() => machine.MoveTo(new(LauncherStage.Installing, "Install")));

        // Report keeps the stage and clamps 130 to 100. It still raises Changed, which is why
        // Ready appears twice in seen.
        machine.Report("Halfway", 130);
        Assert.Equal(LauncherStage.Ready, machine.Current.Stage);
        Assert.Equal(100, machine.Current.Percent);

        // MoveTo clamps a negative percent to 0 as well.
        machine.MoveTo(new(LauncherStage.Running, "Playing", -5));
        Assert.Equal(0, machine.Current.Percent);
        Assert.Throws<InvalidOperationException>(() => machine.MoveTo(new(LauncherStage.Starting, "Again")));
        Assert.Equal([LauncherStage.LoadingManifest, LauncherStage.Ready, LauncherStage.Ready, LauncherStage.Running], seen);
    }

    [Fact]
    public void SafePathRefusesUnsafePathsEscapesAndLinks()
    {
        using var root = new TempFolder();
        // Each of these is rejected: empty, a parent step, a dot segment, a rooted path, a
        // drive-relative path and an embedded NUL.
        foreach (var unsafePath in new[] { "", "../x", "a/./b", "/etc/passwd", "C:x", "a\0b" })
            Assert.Throws<InvalidDataException>(() => SafePath.NormalizeRelative(unsafePath));
        Assert.Equal(Path.Combine("a", "b"), SafePath.NormalizeRelative("a//b"));
        // A trailing slash on the root and backslashes in the relative part still resolve to the
        // same full path.
        Assert.Equal(root.Combine("system", "L2.exe"), SafePath.ResolveInside(root.Path + "/", "system\\L2.exe"));

        Directory.CreateDirectory(root.Combine("real"));
        Directory.CreateSymbolicLink(root.Combine("link"), root.Combine("real"));
        // The link points at a real folder inside the root, yet a symbolic link on the way is
        // still refused.
        Assert.Throws<InvalidDataException>(() => SafePath.ResolveInside(root.Path, "link/file.dat"));
    }

    [Fact]
    public void ClientLocationPolicyChecksTheChosenFolder()
    {
        using var root = new TempFolder();
        Assert.Throws<InvalidOperationException>(() => ClientLocationPolicy.Validate(" ", false));
        Assert.Throws<InvalidOperationException>(() => ClientLocationPolicy.Validate(root.Combine("missing"), false));
        Assert.Contains("whole drive", Assert.Throws<InvalidOperationException>(() => ClientLocationPolicy.Validate(Path.GetPathRoot(root.Path), false)).Message);

        Assert.Equal(root.Path, ClientLocationPolicy.Validate(root.Path, false));
        // With true the folder must already hold system/L2.exe. With false it must be empty, as
        // the later assertion shows.
        Assert.Contains("L2.exe", Assert.Throws<InvalidOperationException>(() => ClientLocationPolicy.Validate(root.Path, true)).Message);

        Directory.CreateDirectory(root.Combine("system"));
        File.WriteAllText(root.Combine("system", "L2.exe"), "");
        Assert.Equal(root.Path, ClientLocationPolicy.Validate(root.Path, true));
        Assert.Contains("empty folder", Assert.Throws<InvalidOperationException>(() => ClientLocationPolicy.Validate(root.Path, false)).Message);
    }

    [Fact]
    public void LaunchGameStartsTheClientWithItsHost()
    {
        using var root = new TempFolder();
        var game = new GameSettings { Host = "127.0.0.1" };
        Assert.Throws<FileNotFoundException>(() => ProcessSafety.LaunchGame(root.Path, game));

        Directory.CreateDirectory(root.Combine("system"));
        var executable = root.Combine("system", "L2.exe");
        // The script writes its arguments to arguments.txt in its working directory, which turns
        // out to be the system folder.
        File.WriteAllText(executable, "#!/bin/sh\necho \"$@\" > arguments.txt\n");
        File.SetUnixFileMode(executable, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);

        using (var process = ProcessSafety.LaunchGame(root.Path, game)) process.WaitForExit();
        // Without Arguments the host is passed as IP=<host>; set Arguments replace that default.
        Assert.Equal("IP=127.0.0.1", File.ReadAllText(root.Combine("system", "arguments.txt")).Trim());
        using (var process = ProcessSafety.LaunchGame(root.Path, game with { Arguments = "-windowed" })) process.WaitForExit();
        Assert.Equal("-windowed", File.ReadAllText(root.Combine("system", "arguments.txt")).Trim());

        // The game may run as L2.bin, whose process name keeps its extension.
        File.Copy("/bin/sleep", root.Combine("system", "L2.bin"));
        // Running sleep for 30 seconds keeps the process alive for IsGameRunning, and the finally
        // kills it so the test never waits that long.
        using var running = ProcessSafety.LaunchGame(root.Path, game with { Executable = "system/L2.bin", Arguments = "30" });
        try { Assert.True(ProcessSafety.IsGameRunning()); }
        finally { running.Kill(); }
    }

    [Fact]
    public void ElevationFallbackRetriesThroughTheShellAndExplainsACancel()
    {
        var tries = new List<(bool Shell, string Verb)>();
        // Each attempt records its shell flag and verb. The first fails with 740, and the second
        // returns the current process or throws secondError.
        Func<ProcessStartInfo, Process?> Starter(int secondError) => info =>
        {
            tries.Add((info.UseShellExecute, info.Verb));
            if (tries.Count == 1) throw new Win32Exception(740);
            return secondError == 0 ? Process.GetCurrentProcess() : throw new Win32Exception(secondError);
        };

        Assert.NotNull(ProcessSafety.StartWithElevationFallback(new ProcessStartInfo("game"), Starter(0)));
        // The first try is a direct start with no verb; the retry goes through the shell with
        // runas.
        Assert.Equal([(false, ""), (true, "runas")], tries);

        tries.Clear();
        // If the retry fails with 1223, the error becomes an InvalidOperationException whose
        // message mentions administrator permission.
        var refused = Assert.Throws<InvalidOperationException>(() => ProcessSafety.StartWithElevationFallback(new ProcessStartInfo("game"), Starter(1223)));
        Assert.Contains("administrator permission", refused.Message);

        tries.Clear();
        // Any other first error is rethrown with its native code, and no retry is made.
        Assert.Equal(2, Assert.Throws<Win32Exception>(() => ProcessSafety.StartWithElevationFallback(new ProcessStartInfo("game"), _ => throw new Win32Exception(2))).NativeErrorCode);
    }
}
