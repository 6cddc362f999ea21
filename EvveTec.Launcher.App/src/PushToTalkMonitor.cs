/*
 * Polls both Shift keys every 30 ms on the UI dispatcher and turns their state, gated by the
 * caller's enabled check, into press and release callbacks. A transition flag ignores ticks while
 * an awaited press runs, and Dispose stops polling and sends a final release if still held.
 */
using System.Runtime.InteropServices;
using System.Windows.Threading;

namespace EvveTec.Launcher.App;

internal sealed class PushToTalkMonitor : IDisposable
{
    private const int VkLeftShift = 0xA0;
    private const int VkRightShift = 0xA1;
    private readonly DispatcherTimer timer = new(DispatcherPriority.Input)
    {
        Interval = TimeSpan.FromMilliseconds(30)
    };
    private readonly Func<bool> enabled;
    private readonly Func<Task> pressed;
    private readonly Action released;
    private bool isDown;
    private bool transitionActive;

    public PushToTalkMonitor(Func<bool> enabled, Func<Task> pressed, Action released)
    {
        this.enabled = enabled;
        this.pressed = pressed;
        this.released = released;
        timer.Tick += Tick;
    }

    public void Start() => timer.Start();

    private async void Tick(object? sender, EventArgs e)
    {
        // The high bit (0x8000) of the result means the key is held now; either Shift counts, and
        // a false enabled() reads as released.
        var down = enabled() && ((GetAsyncKeyState(VkLeftShift) & 0x8000) != 0
            || (GetAsyncKeyState(VkRightShift) & 0x8000) != 0);
        // A release seen during an awaited press is not lost, only deferred to a later tick.
        if (down == isDown || transitionActive)
        {
            return;
        }

        transitionActive = true;
        try
        {
            // Set before the callback, so a throwing callback is not retried for the same edge.
            isDown = down;
            if (down)
            {
                await pressed();
            }
            else
            {
                released();
            }
        }
        finally
        {
            transitionActive = false;
        }
    }

    public void Dispose()
    {
        timer.Stop();
        if (isDown)
        {
            released();
        }

        isDown = false;
    }

    [DllImport("user32.dll")]
    private static extern short GetAsyncKeyState(int virtualKey);
}
