/*
 * Runs one voice session over a WebSocket: it connects, sends a hello with the sign-in token, and
 * runs a receive loop that turns JSON messages into status text, connection state and speech
 * playback. Push-to-talk opens a microphone, applies gain, and sends base64 PCM chunks as
 * stt_audio through a chain of tasks that keeps them in order; stt_end follows when recording
 * stops. A generation counter is raised on every disconnect, and each async path compares the
 * value it captured so that work from an older session stops. All sends pass through one
 * semaphore.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;
using System.Threading;
using System.Threading.Tasks;
using EvveTec.Launcher.Contracts;
using NAudio.Wave;

namespace EvveTec.Launcher.Voice;

public sealed class VoiceGatewaySession : IAsyncDisposable
{
    /// <summary>
    /// Gates every socket send, because ClientWebSocket allows only one send in flight at a time
    /// while capture callbacks, the receive loop and public calls can all send.
    /// </summary>
    private readonly SemaphoreSlim sendGate = new(1, 1);
    private readonly object captureGate = new();
    /// <summary>
    /// Tail of the audio send chain: each new chunk awaits the previous one, so the gateway gets
    /// chunks in capture order, and FinishCaptureAsync awaits this tail before sending stt_end.
    /// </summary>
    private Task pendingAudioSend = Task.CompletedTask;
    private ClientWebSocket? socket;
    private CancellationTokenSource? lifetime;
    private Task? receiveTask;
    private WaveInEvent? capture;
    private WaveOutEvent? output;
    private BufferedWaveProvider? playback;
    private VoiceSettings settings = new();
    private Stopwatch? captureClock;
    private string turnId = "";
    private string playbackRequestId = "";
    private bool recording;
    /// <summary>
    /// Becomes true only on hello_ok. It is read from capture and UI threads, so it is volatile.
    /// </summary>
    private volatile bool authenticated;
    /// <summary>
    /// Raised by each DisconnectAsync. For example, a receive loop started at generation 1 will
    /// find 2 after a disconnect and leave the newer session alone.
    /// </summary>
    private long sessionGeneration;
    private long captureBytes;
    private int captureChunks;

    public event EventHandler<string>? StatusChanged;
    public event EventHandler<bool>? ConnectionChanged;
    public event EventHandler<float>? InputLevelChanged;
    public bool IsSessionOpen => socket?.State is WebSocketState.Connecting or WebSocketState.Open;
    /// <summary>
    /// Unlike IsSessionOpen, this also needs the server's hello_ok, so push-to-talk is refused
    /// while the socket is open but not yet authenticated.
    /// </summary>
    public bool IsConnected => authenticated && socket?.State == WebSocketState.Open;
    public bool IsRecording => recording;

    /// <summary>
    /// The index returned here is the device number that StartPushToTalkAsync clamps and passes to
    /// WaveInEvent.
    /// </summary>
    public static IReadOnlyList<(int Index, string Name)> GetMicrophones() =>
        Enumerable.Range(0, WaveInEvent.DeviceCount)
            .Select(i => (i, WaveInEvent.GetCapabilities(i).ProductName))
            .ToArray();

    public static IReadOnlyList<(int Index, string Name)> GetOutputs() => [(-1, "Windows default")];

    public async Task ConnectAsync(VoiceSettings voice, string token, CancellationToken cancellationToken = default)
    {
        // Tears down any earlier session and raises the generation before the new one is built.
        await DisconnectAsync();
        settings = voice;
        if (string.IsNullOrWhiteSpace(voice.WebsocketUrl))
        {
            throw new InvalidOperationException("Voice Gateway is not configured for this release.");
        }
        if (string.IsNullOrWhiteSpace(token))
        {
            throw new InvalidOperationException("Sign in before connecting AI voice.");
        }
        if (!Uri.TryCreate(voice.WebsocketUrl, UriKind.Absolute, out var endpoint) ||
            (endpoint.Scheme != "wss" && (endpoint.Scheme != "ws" || !endpoint.IsLoopback)))
        {
            throw new InvalidOperationException("Voice Gateway must use a secure WSS endpoint.");
        }

        // Linked, so either the caller's token or DisconnectAsync cancelling this source stops
        // both the connect and the receive loop.
        lifetime = CancellationTokenSource.CreateLinkedTokenSource(cancellationToken);
        socket = new ClientWebSocket();
        socket.Options.KeepAliveInterval = TimeSpan.FromSeconds(20);
        OnStatus("CONNECTING TO AI VOICE...");
        try
        {
            var currentSocket = socket;
            // Read after the disconnect above has raised the counter, so the receive loop and the
            // hello are tied to this session only.
            var generation = Volatile.Read(ref sessionGeneration);
            await currentSocket.ConnectAsync(endpoint, lifetime.Token);
            // Started before the hello is sent so the reply cannot arrive unread. It is kept
            // rather than awaited, so DisconnectAsync can wait for it.
            receiveTask = ReceiveLoopAsync(currentSocket, generation, lifetime.Token);
            await SendAsync(new { type = "hello", token }, generation);
        }
        catch
        {
            // Any failure, cancellation included, closes the half-built session before the
            // exception reaches the caller.
            await DisconnectAsync();
            throw;
        }
    }

    public async Task StartPushToTalkAsync(int deviceNumber, float inputGain = 1f)
    {
        if (recording || !IsConnected)
        {
            return;
        }
        // Set before stt_start is awaited, so a repeated press meanwhile is ignored and a release
        // meanwhile is seen below.
        recording = true;
        // Captured so that this turn's callbacks drop their data once the session or the turn
        // changes.
        var captureGeneration = Volatile.Read(ref sessionGeneration);
        turnId = "stt-" + Guid.NewGuid().ToString("N");
        var capturedTurn = turnId;
        captureBytes = 0;
        captureChunks = 0;
        captureClock = Stopwatch.StartNew();
        // A new turn starts a fresh chain, so its first chunk does not wait behind sends from the
        // previous turn.
        lock (captureGate)
        {
            pendingAudioSend = Task.CompletedTask;
        }
        await SendAsync(new
        {
            type = "stt_start", sourceId = "party", turnId, audioClockStartMs = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()
        }, captureGeneration);
        // The session may have dropped, or the key been released (and pressed again for a new
        // turn), while stt_start was in flight; no capture device is opened then.
        if (captureGeneration != Volatile.Read(ref sessionGeneration) || !IsConnected || !recording || turnId != capturedTurn)
        {
            return;
        }
        // Clamps the index into the available range: 5 with two devices becomes 1, and with no
        // devices Math.Max keeps it at 0. The rate falls back to 16000 when the setting is not
        // positive, giving 16-bit mono, so each 100 ms buffer is 3,200 bytes.
        var currentCapture = new WaveInEvent
        {
            DeviceNumber = Math.Clamp(deviceNumber, 0, Math.Max(0, WaveInEvent.DeviceCount - 1)),
            BufferMilliseconds = 100,
            NumberOfBuffers = 3,
            WaveFormat = new WaveFormat(settings.SampleRate > 0 ? settings.SampleRate : 16000, 16, 1)
        };
        capture = currentCapture;
        currentCapture.DataAvailable += (_, args) => CaptureDataForSession(args, inputGain, captureGeneration, capturedTurn);
        // StopRecording raises RecordingStopped, which is where stt_end goes out for this turn.
        currentCapture.RecordingStopped += async (_, _) => await FinishCaptureAsync(captureGeneration, capturedTurn, currentCapture);
        currentCapture.StartRecording();
        OnStatus("LISTENING — RELEASE SHIFT TO SEND");
    }

    public void StopPushToTalk()
    {
        if (!recording)
        {
            return;
        }
        // Cleared first so that a StartPushToTalkAsync still awaiting stt_start sees the release
        // and opens no device.
        recording = false;
        // If stopping throws, the device is disposed directly and no RecordingStopped handler
        // sends stt_end for it.
        try { capture?.StopRecording(); }
        catch { DisposeCapture(); }
    }

    public async Task DisconnectAsync()
    {
        // Raised before anything else so every in-flight task of the old session sees the mismatch
        // before teardown starts.
        Interlocked.Increment(ref sessionGeneration);
        StopPushToTalk();
        StopPlayback();
        authenticated = false;
        // Fields are moved to locals and cleared before the awaits below, so nothing reads the
        // closing session through them.
        var oldLifetime = lifetime;
        var oldSocket = socket;
        var oldReceiveTask = receiveTask;
        lifetime = null;
        socket = null;
        receiveTask = null;
        oldLifetime?.Cancel();
        if (oldSocket is not null)
        {
            try
            {
                // The close handshake is only tried on an open socket and is capped at 3 s. Its
                // failure is ignored because the socket is disposed either way.
                if (oldSocket.State == WebSocketState.Open)
                {
                    using var timeout = new CancellationTokenSource(TimeSpan.FromSeconds(3));
                    await oldSocket.CloseAsync(WebSocketCloseStatus.NormalClosure, "launcher disconnect", timeout.Token);
                }
            }
            catch { }
            oldSocket.Dispose();
        }
        if (oldReceiveTask is not null)
        {
            // Waits up to 3 s for the old loop. Its finally sees the changed generation and does
            // nothing.
            try { await oldReceiveTask.WaitAsync(TimeSpan.FromSeconds(3)); }
            catch { }
        }
        oldLifetime?.Dispose();
        // Raised on every call, including the one at the start of ConnectAsync when nothing was
        // open.
        ConnectionChanged?.Invoke(this, false);
        OnStatus("VOICE MODULE STANDBY");
    }

    /// <summary>
    /// The int cast keeps Math.Abs from overflowing on short.MinValue. For example, -32768 gives
    /// 1.0 and 16384 gives 0.5.
    /// </summary>
    internal static float PeakForSample(short sample) => Math.Abs((int)sample) / 32768f;

    /// <summary>
    /// Tags data with the generation and turn current at call time rather than the ones captured
    /// when capture started.
    /// </summary>
    private void CaptureData(WaveInEventArgs args, float gain)
    {
        CaptureDataForSession(args, gain, Volatile.Read(ref sessionGeneration), turnId);
    }

    private void CaptureDataForSession(WaveInEventArgs args, float gain, long generation, string capturedTurn)
    {
        if (generation != Volatile.Read(ref sessionGeneration) || args.BytesRecorded <= 0 || captureClock is null)
        {
            return;
        }
        // Caps one turn at 15 s, 512 KiB or 512 chunks. At 16 kHz mono that is 32,000 bytes/s, so
        // 15 s is 480,000 bytes and the time cap is hit first. Stopping here still leads to
        // stt_end.
        if (captureClock.ElapsedMilliseconds > 15_000 ||
            captureBytes + args.BytesRecorded > 512 * 1024 ||
            captureChunks >= 512)
        {
            OnStatus("VOICE INPUT LIMIT REACHED");
            StopPushToTalk();
            return;
        }
        // Gain is applied to a private copy, and the payload does not depend on args.Buffer after
        // the callback returns.
        var bytes = new byte[args.BytesRecorded];
        Buffer.BlockCopy(args.Buffer, 0, bytes, 0, args.BytesRecorded);
        var peak = 0f;
        // Walks little-endian 16-bit samples; an odd trailing byte is left unchanged. For example,
        // 20000 at gain 2 clamps to 32767 and is written back low byte first.
        for (var i = 0; i + 1 < bytes.Length; i += 2)
        {
            var amplified = (short)Math.Clamp(BitConverter.ToInt16(bytes, i) * gain, short.MinValue, short.MaxValue);
            bytes[i] = (byte)(amplified & 0xff);
            bytes[i + 1] = (byte)((amplified >> 8) & 0xff);
            peak = Math.Max(peak, PeakForSample(amplified));
        }
        InputLevelChanged?.Invoke(this, peak);
        lock (captureGate)
        {
            // Sequence number, totals and chain tail change under one lock, so sequence order
            // matches send order. offsetMs is milliseconds since capture began.
            var sequence = captureChunks++;
            captureBytes += bytes.Length;
            var offset = captureClock.ElapsedMilliseconds;
            var previous = pendingAudioSend;
            // If an earlier send faulted, awaiting it in SendAfterAsync rethrows, so every later
            // link faults too, and FinishCaptureAsync reports the failure.
            pendingAudioSend = SendAfterAsync(previous, new
            {
                type = "stt_audio", turnId = capturedTurn,
                sequence, offsetMs = offset, pcm16 = Convert.ToBase64String(bytes)
            }, generation);
        }
    }

    private async Task FinishCaptureAsync(long generation, string capturedTurn, WaveInEvent expectedCapture)
    {
        // If a newer capture has replaced this one, only this stale device is disposed and the
        // field is left alone.
        DisposeCapture(expectedCapture);
        if (generation != Volatile.Read(ref sessionGeneration))
        {
            return;
        }
        Task audioTask;
        // Waits for every queued chunk so that stt_end reaches the gateway after the last audio.
        lock (captureGate)
        {
            audioTask = pendingAudioSend;
        }
        try
        {
            await audioTask;
            if (generation != Volatile.Read(ref sessionGeneration))
            {
                return;
            }
            if (IsConnected)
            {
                await SendAsync(new
                {
                    type = "stt_end", turnId = capturedTurn,
                    chunkCount = captureChunks, byteCount = captureBytes,
                    durationMs = captureClock?.ElapsedMilliseconds ?? 0L
                }, generation);
            }
            if (generation == Volatile.Read(ref sessionGeneration))
            {
                OnStatus("AI IS PROCESSING YOUR VOICE...");
            }
        }
        catch (Exception exception)
        {
            var failedSocket = socket;
            if (generation == Volatile.Read(ref sessionGeneration))
            {
                // Aborting makes the receive loop fail, and its finally then resets connection
                // state and raises ConnectionChanged.
                failedSocket?.Abort();
                OnStatus("VOICE SEND FAILED: " + exception.Message);
            }
        }
    }

    private async Task SendAfterAsync(Task previous, object payload, long generation)
    {
        await previous;
        if (generation != Volatile.Read(ref sessionGeneration))
        {
            return;
        }
        await SendAsync(payload, generation);
    }

    private async Task ReceiveLoopAsync(ClientWebSocket currentSocket, long generation, CancellationToken token)
    {
        // A 1 MiB buffer reads the frames of one message into a MemoryStream, and the message is
        // rejected once it passes 32 MiB.
        var buffer = new byte[1024 * 1024];
        try
        {
            while (!token.IsCancellationRequested && currentSocket.State == WebSocketState.Open)
            {
                using var message = new MemoryStream();
                WebSocketReceiveResult got;
                do
                {
                    got = await currentSocket.ReceiveAsync(buffer, token);
                    if (got.MessageType == WebSocketMessageType.Close)
                    {
                        // A close frame ends the loop through the finally below.
                        return;
                    }
                    message.Write(buffer, 0, got.Count);
                    if (message.Length > 32 * 1024 * 1024)
                    {
                        throw new InvalidDataException("Voice message exceeded 32 MiB.");
                    }
                } while (!got.EndOfMessage);
                // Only text messages are handled; binary messages are read and discarded.
                if (got.MessageType == WebSocketMessageType.Text)
                {
                    await HandleMessageAsync(Encoding.UTF8.GetString(message.ToArray()), generation);
                }
            }
        }
        catch (OperationCanceledException) { }
        catch (Exception exception)
        {
            if (generation == Volatile.Read(ref sessionGeneration))
            {
                OnStatus("VOICE DISCONNECTED: " + exception.Message);
            }
        }
        finally
        {
            // Cleanup runs only while this loop's session is still current, so a replaced loop
            // cannot tear down its successor.
            if (generation == Volatile.Read(ref sessionGeneration))
            {
                authenticated = false;
                currentSocket.Abort();
                StopPushToTalk();
                StopPlayback();
                ConnectionChanged?.Invoke(this, false);
            }
        }
    }

    private async Task HandleMessageAsync(string raw, long generation)
    {
        if (generation != Volatile.Read(ref sessionGeneration))
        {
            return;
        }
        // Malformed JSON throws here, which ends the receive loop and the session. Unknown types
        // fall through the switch and are ignored.
        using var document = JsonDocument.Parse(raw);
        var root = document.RootElement;
        var kind = root.TryGetProperty("type", out var kindElement) ? kindElement.GetString() : "";
        switch (kind)
        {
            case "hello_ok":
                authenticated = true;
                ConnectionChanged?.Invoke(this, true);
                OnStatus("AI VOICE READY - HOLD SHIFT TO TALK");
                break;
            case "hello_waiting":
                authenticated = false;
                OnStatus("VOICE IS WAITING FOR YOUR GAME LOGIN...");
                break;
            case "hello_failed":
                authenticated = false;
                OnStatus("VOICE SESSION EXPIRED - CONNECT AGAIN");
                break;
            case "stt_ready": OnStatus("LISTENING — RELEASE SHIFT TO SEND"); break;
            case "stt_processing": OnStatus("AI IS PROCESSING YOUR VOICE..."); break;
            case "stt_sent": OnStatus("VOICE COMMAND SENT TO YOUR COMPANION"); break;
            case "stt_empty": OnStatus("NO SPEECH DETECTED — TRY AGAIN"); break;
            case "stt_error": OnStatus("STT ERROR"); break;
            // The playback messages run inside the receive loop, so no further message is read
            // until each handler returns.
            case "tts_start": StartPlayback(root); break;
            case "tts_audio": await AddPlaybackAsync(root, generation); break;
            case "tts_done": await DrainPlaybackAsync(generation); break;
            case "tts_error": StopPlayback(); OnStatus("TTS ERROR"); break;
            case "tts_cancel": StopPlayback(); break;
        }
    }

    private void StartPlayback(JsonElement root)
    {
        // A new stream replaces any current one. requestId is echoed in playback_started and
        // playback_finished, and the sample rate defaults to 24000.
        StopPlayback();
        playbackRequestId = root.TryGetProperty("requestId", out var requestId) ? requestId.GetString() ?? "" : "";
        var sampleRate = root.TryGetProperty("sampleRate", out var rate) ? rate.GetInt32() : 24_000;
        playback = CreatePlaybackBuffer(sampleRate);
        output = new WaveOutEvent { DesiredLatency = 80, NumberOfBuffers = 3 };
        output.Init(playback);
        OnStatus("PREPARING COMPANION VOICE...");
    }

    // Keep generated speech until the provider declares the stream complete,
    // then preserve every queued sample for the sound card to play out.
    internal static BufferedWaveProvider CreatePlaybackBuffer(int sampleRate) => new(new WaveFormat(sampleRate, 16, 1))
    {
        DiscardOnBufferOverflow = false,
        BufferDuration = TimeSpan.FromSeconds(30),
        ReadFully = true
    };

    /// <summary>
    /// Throws if any bytes remain, so a drain that ran out its wait ends in a TimeoutException
    /// instead of finishing quietly.
    /// </summary>
    internal static void EnsurePlaybackDrained(int bufferedBytes)
    {
        if (bufferedBytes > 0)
        {
            throw new TimeoutException("Voice playback did not finish in time.");
        }
    }

    private async Task AddPlaybackAsync(JsonElement root, long generation)
    {
        // Audio that arrives before tts_start, or has no pcm16, is ignored.
        if (playback is null || output is null || !root.TryGetProperty("pcm16", out var audio))
        {
            return;
        }
        var bytes = Convert.FromBase64String(audio.GetString() ?? "");
        // With DiscardOnBufferOverflow off, NAudio throws once the 30 s buffer is full, which ends
        // the receive loop. At 24 kHz mono that is 1,440,000 bytes.
        playback.AddSamples(bytes, 0, bytes.Length);
        // Plays only after 160 ms (7,680 bytes at 24 kHz) is buffered. Because ReadFully pads with
        // silence, the player stays Playing, so playback_started is sent once per stream.
        if (output.PlaybackState != PlaybackState.Playing && playback.BufferedDuration.TotalMilliseconds >= 160)
        {
            output.Play();
            await SendAsync(new { type = "playback_started", requestId = playbackRequestId }, generation);
            if (generation == Volatile.Read(ref sessionGeneration))
            {
                OnStatus("AI COMPANION IS SPEAKING");
            }
        }
    }

    private async Task DrainPlaybackAsync(long generation)
    {
        // A stream shorter than the 160 ms threshold was never started, so tts_done starts it
        // here.
        if (output is not null && playback is not null && output.PlaybackState != PlaybackState.Playing && playback.BufferedBytes > 0)
        {
            output.Play();
            await SendAsync(new { type = "playback_started", requestId = playbackRequestId }, generation);
        }
        // Polls up to 1,400 × 25 ms, at least 35 s. It exits early when the buffer empties or the
        // session changes; emptiness is polled because padded playback never stops on its own.
        var guard = 0;
        while (guard < 1_400 && generation == Volatile.Read(ref sessionGeneration) && playback?.BufferedBytes > 0)
        {
            await Task.Delay(25);
            guard++;
        }
        if (generation != Volatile.Read(ref sessionGeneration))
        {
            return;
        }
        EnsurePlaybackDrained(playback?.BufferedBytes ?? 0);
        if (IsConnected)
        {
            await SendAsync(new { type = "playback_finished", requestId = playbackRequestId }, generation);
        }
        if (generation != Volatile.Read(ref sessionGeneration))
        {
            return;
        }
        StopPlayback();
        OnStatus("AI VOICE READY — HOLD SHIFT TO TALK");
    }

    private async Task SendAsync(object payload, long? expectedGeneration = null)
    {
        var current = socket;
        if (current?.State != WebSocketState.Open)
        {
            throw new InvalidOperationException("Voice Gateway is not connected.");
        }
        // Serialized before waiting on the gate, so the lock is held only for the socket write.
        var bytes = JsonSerializer.SerializeToUtf8Bytes(payload);
        await sendGate.WaitAsync();
        try
        {
            // Checked inside the gate: a send queued behind others is dropped silently if its
            // session ended or the socket was replaced meanwhile. Without a generation, it is
            // never dropped.
            if (expectedGeneration is { } expected &&
                (expected != Volatile.Read(ref sessionGeneration) || !ReferenceEquals(current, socket)))
            {
                return;
            }
            await current.SendAsync(bytes, WebSocketMessageType.Text, true, CancellationToken.None);
        }
        finally
        {
            sendGate.Release();
        }
    }

    private void DisposeCapture(WaveInEvent? expected = null)
    {
        if (expected is not null && !ReferenceEquals(expected, capture))
        {
            expected.Dispose();
            return;
        }
        var current = capture;
        capture = null;
        current?.Dispose();
        // Resets the level meter to zero whenever the active device goes away.
        InputLevelChanged?.Invoke(this, 0f);
    }

    private void StopPlayback()
    {
        // Clearing playback also makes later tts_audio be ignored until the next tts_start.
        try { output?.Stop(); } catch { }
        output?.Dispose();
        output = null;
        playback = null;
        playbackRequestId = "";
    }

    private void OnStatus(string message) => StatusChanged?.Invoke(this, message);

    public async ValueTask DisposeAsync()
    {
        await DisconnectAsync();
        if (receiveTask is not null)
        {
            try { await receiveTask; }
            catch { }
        }
        sendGate.Dispose();
    }
}
