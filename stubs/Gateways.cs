// Stand-in for the AI voice gateway (speech is not recognised or made here: the collected microphone
// audio is spoken back) and for the game gateway behind the launcher's tunnel (the game server is
// not rebuilt: binary frames come back as sent).
using System.Net.WebSockets;
using System.Text;
using System.Text.Json;

namespace EvveTec.Launcher.Stubs;

public static class Gateways
{
    public static void Map(WebApplication app, StubServer stub)
    {
        app.MapGet("/voice/health", () => Results.Text("ok"));
        app.Map("/voice", async context =>
        {
            if (!context.WebSockets.IsWebSocketRequest) { context.Response.StatusCode = 400; return; }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            await VoiceAsync(socket, stub, context.RequestAborted);
        });
        app.Map("/l2ai-tunnel/{route}", async (HttpContext context, string route) =>
        {
            if (!context.WebSockets.IsWebSocketRequest || !stub.IsCurrentAccess(StubServer.Bearer(context.Request))
                || !stub.TakeTicket(context.Request.Headers["x-game-ticket"].ToString(), route))
            {
                context.Response.StatusCode = 401;
                return;
            }
            using var socket = await context.WebSockets.AcceptWebSocketAsync();
            stub.TunnelOpened();
            try { await TunnelAsync(socket, stub, context.RequestAborted); }
            finally { stub.TunnelClosed(); }
        });
    }

    private static async Task VoiceAsync(WebSocket socket, StubServer stub, CancellationToken token)
    {
        var audio = new MemoryStream();
        while (await ReceiveTextAsync(socket, token) is { } text)
        {
            using var message = JsonDocument.Parse(text);
            var root = message.RootElement;
            switch (root.GetProperty("type").GetString())
            {
                case "hello":
                    await SendAsync(socket, new { type = stub.IsCurrentAccess(root.GetProperty("token").GetString()) ? "hello_ok" : "hello_failed" }, token);
                    break;
                case "stt_start":
                    audio.SetLength(0);
                    await SendAsync(socket, new { type = "stt_ready" }, token);
                    break;
                case "stt_audio":
                    audio.Write(Convert.FromBase64String(root.GetProperty("pcm16").GetString() ?? ""));
                    break;
                case "stt_end":
                    await SendAsync(socket, new { type = "stt_processing" }, token);
                    if (audio.Length == 0) { await SendAsync(socket, new { type = "stt_empty" }, token); break; }
                    await SendAsync(socket, new { type = "stt_sent" }, token);
                    var requestId = Guid.NewGuid().ToString("N");
                    await SendAsync(socket, new { type = "tts_start", requestId, sampleRate = stub.Voice.SampleRate }, token);
                    foreach (var chunk in audio.ToArray().Chunk(32 * 1024))
                        await SendAsync(socket, new { type = "tts_audio", requestId, pcm16 = Convert.ToBase64String(chunk) }, token);
                    await SendAsync(socket, new { type = "tts_done", requestId }, token);
                    break;
            }
        }
    }

    /// <summary>Echoes binary frames; a reauth text frame without a current access token ends the tunnel.</summary>
    private static async Task TunnelAsync(WebSocket socket, StubServer stub, CancellationToken token)
    {
        var buffer = new byte[16 * 1024];
        while (true)
        {
            var received = await socket.ReceiveAsync(buffer, token);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token);
                return;
            }
            if (received.MessageType == WebSocketMessageType.Binary)
            {
                await socket.SendAsync(buffer.AsMemory(0, received.Count), WebSocketMessageType.Binary, received.EndOfMessage, token);
                continue;
            }
            using var message = JsonDocument.Parse(buffer.AsMemory(0, received.Count));
            if (message.RootElement.GetProperty("type").GetString() != "reauth"
                || !stub.IsCurrentAccess(message.RootElement.GetProperty("access").GetString()))
            {
                await socket.CloseAsync(WebSocketCloseStatus.PolicyViolation, "reauth refused", token);
                return;
            }
        }
    }

    /// <summary>Gives the next whole text message, or null once the peer closes.</summary>
    private static async Task<string?> ReceiveTextAsync(WebSocket socket, CancellationToken token)
    {
        var message = new MemoryStream();
        var buffer = new byte[64 * 1024];
        WebSocketReceiveResult received;
        do
        {
            received = await socket.ReceiveAsync(buffer, token);
            if (received.MessageType == WebSocketMessageType.Close)
            {
                await socket.CloseOutputAsync(WebSocketCloseStatus.NormalClosure, "", token);
                return null;
            }
            message.Write(buffer, 0, received.Count);
        } while (!received.EndOfMessage);
        return Encoding.UTF8.GetString(message.ToArray());
    }

    private static Task SendAsync(WebSocket socket, object payload, CancellationToken token) =>
        socket.SendAsync(JsonSerializer.SerializeToUtf8Bytes(payload), WebSocketMessageType.Text, true, token);
}
