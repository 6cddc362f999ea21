/*
 * The loop checks once per second while disabled or while the session is open. Otherwise it calls
 * connect, waits the current retry delay, then doubles it, up to 30 s. The delay returns to 1 s
 * when disabled, or once a session has stayed open for 30 s.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvveTec.Launcher.Voice;

/// <summary>
/// Keeps the voice session open while enabled, reconnecting with exponential
/// backoff. The delay and clock can be injected.
/// </summary>
public sealed class VoiceReconnectLoop
{
    private readonly Func<bool> enabled;
    private readonly Func<bool> isOpen;
    private readonly Func<CancellationToken, Task> connect;
    private readonly Func<TimeSpan, CancellationToken, Task> wait;
    private readonly Func<DateTimeOffset> clock;

    public VoiceReconnectLoop(Func<bool> enabled, Func<bool> isOpen, Func<CancellationToken, Task> connect,
        Func<TimeSpan, CancellationToken, Task>? delay = null, Func<DateTimeOffset>? now = null)
    {
        this.enabled = enabled;
        this.isOpen = isOpen;
        this.connect = connect;
        wait = delay ?? Task.Delay;
        clock = now ?? (() => DateTimeOffset.UtcNow);
    }

    public async Task RunAsync(CancellationToken token)
    {
        var retry = TimeSpan.FromSeconds(1);
        DateTimeOffset? openedAt = null;
        try
        {
            while (!token.IsCancellationRequested)
            {
                if (!enabled())
                {
                    retry = TimeSpan.FromSeconds(1);
                    openedAt = null;
                    await wait(TimeSpan.FromSeconds(1), token);
                    continue;
                }
                if (isOpen())
                {
                    // Set the first time the session is seen open, and cleared whenever it is
                    // found closed or disabled.
                    openedAt ??= clock();
                    if ((clock() - openedAt.Value) >= TimeSpan.FromSeconds(30))
                    {
                        retry = TimeSpan.FromSeconds(1);
                    }
                    await wait(TimeSpan.FromSeconds(1), token);
                    continue;
                }
                openedAt = null;
                try { await connect(token); }
                catch (OperationCanceledException) when (token.IsCancellationRequested) { throw; }
                catch { }
                await wait(retry, token);
                // Delays run 1, 2, 4, 8, 16, then 30 s, because 32 is capped to 30.
                retry = TimeSpan.FromSeconds(Math.Min(30, retry.TotalSeconds * 2));
            }
        }
        catch (OperationCanceledException) when (token.IsCancellationRequested) { }
    }
}
