/*
 * Bridges local TCP clients to a remote WebSocket gateway. Start opens one loopback listener for a
 * login route and one for a game route. For each accepted connection, the code asks
 * SessionTicketClient for tickets, opens a WebSocket to the gateway path for that route, then
 * pumps bytes both ways while periodically sending reauth messages over the same socket. Up to 16
 * relays run at once under one shared shutdown token, and ConnectionLost fires when a relay fails
 * outside shutdown. DisposeAsync cancels that token and waits for the accept loops and relays to
 * finish.
 */
using EvveTec.Game.Services;
using EvveTec.Launcher.Contracts.Authorization;
using System.Collections.Concurrent;
using System.Net;
using System.Net.Sockets;
using System.Net.WebSockets;
using System.Net.Http;
using System.Text.Json;
using System.Net.Http.Json;

namespace EvveTec.Launcher.App;

public sealed class LocalGameTransport : IAsyncDisposable
{
    private readonly SessionTicketClient tickets;
    private readonly Uri gateway;
    private readonly bool loopbackLab;
    private readonly CancellationTokenSource shutdown = new();
    private readonly List<TcpListener> listeners = [];
    private readonly List<Task> accepts = [];
    private readonly ConcurrentDictionary<int, Task> active = new();
    /// <summary>
    /// Caps concurrent relays at 16. AcceptAsync takes a slot without waiting, and the continuation
    /// on each relay task gives it back.
    /// </summary>
    private readonly SemaphoreSlim limit = new(16, 16);
    /// <summary>
    /// Supplies the keys for active. It is incremented atomically so the two accept loops never
    /// produce the same id.
    /// </summary>
    private int sequence;

    public event EventHandler? ConnectionLost;
    /// <summary>
    /// Reports the ports actually bound, so a port of 0 passed to Start shows up here as the one
    /// the OS chose.
    /// </summary>
    public IReadOnlyList<int> Ports => listeners.Select(x => ((IPEndPoint)x.LocalEndpoint).Port).ToArray();

    public LocalGameTransport(SessionTicketClient tickets, Uri gateway, bool loopbackLab = false)
    {
        this.tickets = tickets;
        this.gateway = gateway;
        this.loopbackLab = loopbackLab;
        bool labValid = loopbackLab && gateway.Host == "127.0.0.1" && gateway.Scheme == "ws";
        bool prodValid = gateway.Scheme == "wss" && gateway.Host == "game-gateway.example" && gateway.Port == 443;
        if (!(labValid || prodValid) || gateway.UserInfo.Length != 0 || gateway.Query.Length != 0 || gateway.Fragment.Length != 0 || gateway.AbsolutePath != "/")
            throw new ArgumentException("Invalid gateway URL");
    }

    public void Start(int loginPort, int gamePort)
    {
        if (listeners.Count != 0) throw new InvalidOperationException("Already started");
        // If a bind fails, for example because the port is taken, any listener already started is
        // stopped and its accept loop cancelled before the exception propagates.
        try
        {
            foreach ((string route, int port) in new[] { ("login", loginPort), ("game", gamePort) })
            {
                var listener = new TcpListener(IPAddress.Loopback, port);
                listener.Start();
                listeners.Add(listener);
                accepts.Add(AcceptAsync(listener, route, shutdown.Token));
            }
        }
        catch { shutdown.Cancel(); foreach (TcpListener x in listeners) x.Stop(); throw; }
    }

    private async Task AcceptAsync(TcpListener listener, string route, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            TcpClient client;
            // Stopping the listener during dispose surfaces either as cancellation or as a
            // SocketException, and both end the loop only when shutdown was requested.
            try { client = await listener.AcceptTcpClientAsync(ct).ConfigureAwait(false); }
            catch (OperationCanceledException) { break; }
            catch (SocketException) when (ct.IsCancellationRequested) { break; }
            // When all 16 slots are in use, the new client is closed at once instead of being
            // queued.
            if (!limit.Wait(0)) { client.Dispose(); continue; }
            int id = Interlocked.Increment(ref sequence);
            var task = RunAsync(client, route, ct);
            active[id] = task;
            // Runs synchronously when the relay ends, whatever its outcome, so the entry leaves
            // active and the slot is freed.
            _ = task.ContinueWith(_ => { active.TryRemove(id, out Task? _); limit.Release(); }, CancellationToken.None, TaskContinuationOptions.ExecuteSynchronously, TaskScheduler.Default);
        }
    }

    private async Task RunAsync(TcpClient client, string route, CancellationToken ct)
    {
        using (client)
        using (ClientWebSocket ws = new())
        using (CancellationTokenSource timeout = CancellationTokenSource.CreateLinkedTokenSource(ct))
        {
            // The 12-second budget covers only ticket issue and the WebSocket handshake. It is
            // lifted once connected so long sessions are not cut off.
            timeout.CancelAfter(TimeSpan.FromSeconds(12));
            try
            {
                (string access, string game) = await tickets.IssueAsync(route, timeout.Token).ConfigureAwait(false);
                ws.Options.SetRequestHeader("Authorization", "Bearer " + access);
                ws.Options.SetRequestHeader("x-game-ticket", game);
                await ws.ConnectAsync(new Uri(gateway, "l2ai-tunnel/" + route), timeout.Token).ConfigureAwait(false);
                timeout.CancelAfter(Timeout.InfiniteTimeSpan);
                using CancellationTokenSource relay = CancellationTokenSource.CreateLinkedTokenSource(ct);
                NetworkStream stream = client.GetStream();
                using SemaphoreSlim sendGate = new(1, 1);
                Task up = UploadAsync(stream, ws, sendGate, relay.Token);
                Task down = DownloadAsync(stream, ws, relay.Token);
                Task renew = RenewAsync(ws, sendGate, loopbackLab ? TimeSpan.FromMilliseconds(200) : TimeSpan.FromSeconds(20), relay.Token);
                // The first pump to finish, by EOF, error or cancellation, ends the whole relay.
                // The others are then cancelled through relay and awaited with their errors
                // ignored.
                await Task.WhenAny(up, down, renew).ConfigureAwait(false);
                relay.Cancel();
                try { await Task.WhenAll(up, down, renew).ConfigureAwait(false); } catch (Exception) { }
                // A client closing its TCP side ends upload normally, so only a faulted pump
                // counts as a lost connection.
                if (!ct.IsCancellationRequested && (up.IsFaulted || down.IsFaulted || renew.IsFaulted))
                    ConnectionLost?.Invoke(this, EventArgs.Empty);
            }
            catch (Exception ex) when (ex is OperationCanceledException or WebSocketException or IOException or HttpRequestException or InvalidDataException)
            {
                // Failures and cancellations during setup also report a lost connection, unless
                // shutdown caused them.
                if (!ct.IsCancellationRequested) ConnectionLost?.Invoke(this, EventArgs.Empty);
            }
        }
    }

    private static async Task UploadAsync(NetworkStream input, ClientWebSocket ws, SemaphoreSlim sendGate, CancellationToken ct)
    {
        byte[] buf = new byte[16 * 1024];
        for (;;)
        {
            int n = await input.ReadAsync(buf, ct).ConfigureAwait(false);
            // Zero bytes means the local client closed its end.
            if (n == 0) return;
            await sendGate.WaitAsync(ct).ConfigureAwait(false);
            // Each read becomes one complete binary message, so message boundaries follow TCP read
            // sizes rather than anything in the data.
            try { await ws.SendAsync(buf.AsMemory(0, n), WebSocketMessageType.Binary, true, ct).ConfigureAwait(false); }
            finally { sendGate.Release(); }
        }
    }

    private async Task RenewAsync(ClientWebSocket ws, SemaphoreSlim sendGate, TimeSpan interval, CancellationToken ct)
    {
        while (!ct.IsCancellationRequested)
        {
            await Task.Delay(interval, ct).ConfigureAwait(false);
            string access = await tickets.CurrentBearerAsync(ct).ConfigureAwait(false);
            // The bearer is fetched fresh each round and sent as a JSON text frame with type
            // "reauth"; the buffer is zeroed after sending.
            byte[] msg = JsonSerializer.SerializeToUtf8Bytes(new { type = "reauth", access });
            await sendGate.WaitAsync(ct).ConfigureAwait(false);
            try { await ws.SendAsync(msg, WebSocketMessageType.Text, true, ct).ConfigureAwait(false); }
            finally { sendGate.Release(); Array.Clear(msg); }
        }
    }

    private static async Task DownloadAsync(NetworkStream output, ClientWebSocket ws, CancellationToken ct)
    {
        byte[] buf = new byte[16 * 1024];
        for (;;)
        {
            // Each received chunk, which may be only part of a larger message, is written to the
            // client as soon as it arrives.
            var result = await ws.ReceiveAsync(buf.AsMemory(), ct).ConfigureAwait(false);
            // A close from the gateway, or any text frame, is turned into an exception so RunAsync
            // treats it as a lost connection.
            if (result.MessageType == WebSocketMessageType.Close) throw new IOException("Gateway closed the connection");
            if (result.MessageType != WebSocketMessageType.Binary) throw new InvalidDataException("Binary expected");
            await output.WriteAsync(buf.AsMemory(0, result.Count), ct).ConfigureAwait(false);
        }
    }

    public async ValueTask DisposeAsync()
    {
        shutdown.Cancel();
        foreach (TcpListener x in listeners) x.Stop();
        // Accept loops are awaited first, so no new relay can be added to active after its values
        // are read.
        try { await Task.WhenAll(accepts).ConfigureAwait(false); } catch (Exception) { }
        try { await Task.WhenAll(active.Values).ConfigureAwait(false); } catch (Exception) { }
        shutdown.Dispose();
    }
}
