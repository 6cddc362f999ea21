/*
 * Drives the voice reconnect loop with a fake delay and clock to check its backoff, and checks
 * that a device authorization challenge matches only its own verifier.
 */
using EvveTec.Launcher.Auth;
using EvveTec.Launcher.Voice;

namespace EvveTec.Launcher.Tests;

public class VoiceAndAuthRulesTests
{
    /// <summary>
    /// Runs the loop for one wait per entry of enabled, the clock moving 30 s with each wait, and
    /// gives the waits it asked for in seconds.
    /// </summary>
    private static async Task<List<double>> Waits(bool[] enabled, bool[] open)
    {
        var waits = new List<double>();
        var now = DateTimeOffset.UnixEpoch;
        using var stop = new CancellationTokenSource();
        // Every connect attempt throws. The enabled and open flags are read at the count of waits
        // so far, so each array entry governs one step, and cancelling after the last wait ends
        // RunAsync.
        var loop = new VoiceReconnectLoop(
            () => enabled[waits.Count], () => open[waits.Count], _ => throw new InvalidOperationException("gateway down"),
            (delay, _) =>
            {
                waits.Add(delay.TotalSeconds);
                now += TimeSpan.FromSeconds(30);
                if (waits.Count == enabled.Length) stop.Cancel();
                return Task.CompletedTask;
            },
            () => now);
        await loop.RunAsync(stop.Token);
        return waits;
    }

    [Fact]
    public async Task ReconnectBacksOffAndResets()
    {
        var on = Enumerable.Repeat(true, 8).ToArray();
        // Backoff doubles from 1 s and caps at 30 s. A single open check gives a 1 s wait, but the
        // next failure resumes at 4 s. Two open checks in a row, or a disabled step, restart it at
        // 1 s.
        Assert.Equal([1, 2, 4, 8, 16, 30, 30, 30], await Waits(on, new bool[8]));
        Assert.Equal([1, 2, 1, 1, 1], await Waits(on[..5], [false, false, true, true, false]));
        Assert.Equal([1, 2, 1, 4], await Waits(on[..4], [false, false, true, false]));
        Assert.Equal([1, 2, 1, 1], await Waits([true, true, false, true], new bool[4]));
    }

    [Fact]
    public void ChallengeMatchesOnlyItsOwnVerifier()
    {
        var challenge = DeviceAuthorizationChallenge.Create("device-1");
        Assert.Equal(("device-1", 86), (challenge.DeviceId, challenge.CodeVerifier.Length));
        Assert.True(challenge.MatchesChallenge());
        Assert.False((challenge with { CodeVerifier = "changed" }).MatchesChallenge());
    }
}
