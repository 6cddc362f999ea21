// Stand-in for the servers the launcher talks to, all on one loopback address: the identity service
// (device-code sign-in, token refresh and revoke, game tickets), the release service (a signed
// manifest and channel pointer built from a folder at start, and its files) and the game portal
// (website, news, server status). The voice and game gateways are in Gateways.cs.
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text.Json;
using EvveTec.Launcher.Auth;
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Contracts.Authorization;
using Microsoft.Extensions.FileProviders;

namespace EvveTec.Launcher.Stubs;

public sealed class StubServer
{
    private sealed record PendingSignIn(string DeviceId, string DeviceName, string CodeChallenge, string UserCode)
    {
        public bool Approved { get; set; }
    }

    private readonly ConcurrentDictionary<string, PendingSignIn> signIns = new();
    private readonly ConcurrentDictionary<string, (string DeviceId, LauncherIdentity User)> refreshTokens = new();
    private readonly ConcurrentDictionary<string, DateTimeOffset> accessTokens = new();
    private readonly ConcurrentDictionary<string, string> gameTickets = new();
    private readonly RSA key = RSA.Create(2048);
    private readonly string releaseRoot;
    private int openTunnels;

    private StubServer(string releaseRoot) => this.releaseRoot = Path.GetFullPath(releaseRoot);

    public string BaseUrl { get; private set; } = "";
    public string ReleaseId { get; private set; } = "";
    public VoiceSettings Voice { get; private set; } = new();
    private byte[] manifestJson = [];
    private string manifestSignature = "";
    private byte[] channelJson = [];

    public static WebApplication Build(string[] args)
    {
        var builder = WebApplication.CreateBuilder(args);
        builder.Logging.SetMinimumLevel(LogLevel.Warning);
        var app = builder.Build();
        var stub = new StubServer(builder.Configuration["release"] ?? Path.Combine(AppContext.BaseDirectory, "release"));
        // The release names this server's own address, which is known only once it listens.
        app.Lifetime.ApplicationStarted.Register(() =>
        {
            stub.Publish(app.Urls.First());
            if (builder.Configuration["profile"] is { } profile) stub.WriteProfile(profile);
        });
        app.UseWebSockets();
        app.UseStaticFiles(new StaticFileOptions { FileProvider = new PhysicalFileProvider(stub.releaseRoot), RequestPath = "/files", ServeUnknownFileTypes = true });
        stub.MapIdentity(app.MapGroup("/api/v1/launcher"));
        stub.MapReleaseAndPortal(app);
        Gateways.Map(app, stub);
        return app;
    }

    public bool IsCurrentAccess(string? token) =>
        token is not null && accessTokens.TryGetValue(token, out var expires) && expires > DateTimeOffset.UtcNow;

    public static string? Bearer(HttpRequest request) =>
        request.Headers.Authorization.ToString() is var header && header.StartsWith("Bearer ", StringComparison.Ordinal) ? header[7..] : null;

    /// <summary>A ticket admits one tunnel, and only on the route it was issued for.</summary>
    public bool TakeTicket(string ticket, string route) => gameTickets.TryRemove(ticket, out var issuedFor) && issuedFor == route;

    public void TunnelOpened() => Interlocked.Increment(ref openTunnels);

    public void TunnelClosed() => Interlocked.Decrement(ref openTunnels);

    private static string NewToken() => Convert.ToHexStringLower(RandomNumberGenerator.GetBytes(32));

    private static IResult Problem(int status, string code, string error) => Results.Json(new IdentityApiProblem(code, error), statusCode: status);

    private void MapIdentity(RouteGroupBuilder identity)
    {
        identity.MapPost("/device/start", (DeviceAuthorizationStartRequest request) =>
        {
            if (request.CodeChallengeMethod != "S256" || string.IsNullOrWhiteSpace(request.CodeChallenge))
                return Problem(400, "invalid_request", "An S256 code challenge is required.");
            var deviceCode = NewToken();
            var userCode = Convert.ToHexString(RandomNumberGenerator.GetBytes(4));
            // In this stub a pending sign-in never expires and polling is never slowed, although
            // it announces 600 seconds and a 2-second interval; under the OAuth device flow the
            // code stops working once that time is up.
            signIns[deviceCode] = new PendingSignIn(request.DeviceId, request.DeviceName, request.CodeChallenge, userCode);
            return Results.Json(new DeviceAuthorizationStartResponse(
                deviceCode, userCode, BaseUrl + "/device", BaseUrl + "/device?user_code=" + userCode, 600, 2));
        });
        identity.MapPost("/device/token", (DeviceTokenRequest request) =>
        {
            if (!signIns.TryGetValue(request.DeviceCode, out var pending))
                return Problem(400, "expired_token", "The sign-in code is unknown or has expired.");
            if (!pending.Approved)
                return Problem(400, "authorization_pending", "Waiting for the browser sign-in.");
            signIns.TryRemove(request.DeviceCode, out _);
            if (!new DeviceAuthorizationChallenge(pending.DeviceId, request.CodeVerifier, pending.CodeChallenge).MatchesChallenge())
                return Problem(400, "access_denied", "The code verifier does not match the challenge.");
            var user = new LauncherIdentity("user-" + pending.DeviceId, pending.DeviceName.ToLowerInvariant(), pending.DeviceName, ["launcher", "game", "voice"]);
            return Results.Json(Issue(pending.DeviceId, user));
        });
        identity.MapPost("/token/refresh", (RefreshLauncherTokenRequest request) =>
            refreshTokens.TryGetValue(request.RefreshToken, out var grant) && grant.DeviceId == request.DeviceId
                && refreshTokens.TryRemove(request.RefreshToken, out _)
                ? Results.Json(Issue(grant.DeviceId, grant.User))
                : Problem(401, "invalid_grant", "The refresh token is not valid."));
        identity.MapPost("/token/revoke", (RevokeLauncherTokenRequest request) =>
        {
            refreshTokens.TryRemove(request.RefreshToken, out _);
            return Results.NoContent();
        });
        identity.MapGet("/game-ticket/{route}", (HttpRequest request, string route) =>
        {
            if (!IsCurrentAccess(Bearer(request))) return Problem(401, "invalid_token", "Sign in again.");
            var ticket = NewToken();
            gameTickets[ticket] = route;
            return Results.Json(new GameTicketResponse(route, ticket));
        });
    }

    private LauncherTokenSet Issue(string deviceId, LauncherIdentity user)
    {
        var tokens = new LauncherTokenSet(NewToken(), NewToken(), "Bearer", 900, user);
        accessTokens[tokens.AccessToken] = DateTimeOffset.UtcNow.AddSeconds(tokens.ExpiresIn);
        refreshTokens[tokens.RefreshToken] = (deviceId, user);
        return tokens;
    }

    private void MapReleaseAndPortal(WebApplication app)
    {
        // The step a user takes in the browser: opening the verification URI approves the sign-in.
        app.MapGet("/device", (string user_code) =>
        {
            var pending = signIns.Values.FirstOrDefault(x => x.UserCode == user_code);
            if (pending is null) return Results.NotFound("Unknown sign-in code.");
            pending.Approved = true;
            return Results.Text($"Signed in {pending.DeviceName}. You can return to the launcher.");
        });
        app.MapGet("/releases/{id}/manifest.json", (string id) => id == ReleaseId ? Results.Bytes(manifestJson, "application/json") : Results.NotFound());
        app.MapGet("/releases/{id}/manifest.sig", (string id) => id == ReleaseId ? Results.Text(manifestSignature) : Results.NotFound());
        app.MapGet("/channel/stable.json", () => Results.Bytes(channelJson, "application/json"));
        app.MapGet("/", () => Results.Text($"EvveTec portal stand-in, release {ReleaseId}"));
        app.MapGet("/news/feed.json", () => Results.File(Path.Combine(AppContext.BaseDirectory, "news.json"), "application/json"));
        app.MapGet("/status", () => Results.Json(new PublicServerStatus
        {
            Online = true, PlayersOnline = Volatile.Read(ref openTunnels), Release = ReleaseId, Message = "Servers are up.",
        }));
    }

    private byte[] Sign(byte[] data) => key.SignData(data, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);

    /// <summary>
    /// Builds and signs the release from the folder. The promotion is the start time in seconds, so
    /// each start promotes a newer release than the one an installed receipt names.
    /// </summary>
    private void Publish(string baseUrl)
    {
        BaseUrl = baseUrl.TrimEnd('/');
        var promotion = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        ReleaseId = "stub-" + promotion;
        Voice = new VoiceSettings { WebsocketUrl = "ws" + BaseUrl[4..] + "/voice", HealthUrl = BaseUrl + "/voice/health" };
        var files = Directory.EnumerateFiles(releaseRoot, "*", SearchOption.AllDirectories).Order(StringComparer.Ordinal).Select(file =>
        {
            var relative = Path.GetRelativePath(releaseRoot, file).Replace('\\', '/');
            using var content = File.OpenRead(file);
            return new ManifestFile
            {
                Path = relative, Size = content.Length, Sha256 = Convert.ToHexStringLower(SHA256.HashData(content)),
                Url = BaseUrl + "/files/" + string.Join('/', relative.Split('/').Select(Uri.EscapeDataString)),
                SourceLastWriteUtcTicks = File.GetLastWriteTimeUtc(file).Ticks,
            };
        }).ToArray();
        manifestJson = JsonSerializer.SerializeToUtf8Bytes(new UpdateManifest
        {
            ReleaseId = ReleaseId, GeneratedAtUtc = DateTimeOffset.UtcNow.ToString("O"),
            Game = new GameSettings { Host = "127.0.0.1", LoginPort = 2106, TransportGateway = "wss://game-gateway.example/" },
            Voice = Voice, FileCount = files.Length, TotalBytes = files.Sum(x => x.Size), Files = files,
        });
        manifestSignature = Convert.ToBase64String(Sign(manifestJson));
        var pointer = JsonSerializer.SerializeToUtf8Bytes(new { channel = "stable", releaseId = ReleaseId, promotion });
        channelJson = JsonSerializer.SerializeToUtf8Bytes(new { schemaVersion = 1, payload = Convert.ToBase64String(pointer), signature = Convert.ToBase64String(Sign(pointer)) });
    }

    private void WriteProfile(string file)
    {
        var profile = new LauncherProfile(1, "2.0.0", BaseUrl + "/channel/stable.json", BaseUrl + "/news/feed.json", BaseUrl + "/status",
            BaseUrl + "/", "https://discord.gg/example-invite", "https://t.me/example_channel", key.ExportSubjectPublicKeyInfoPem(), BaseUrl + "/api/v1/launcher/");
        Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(file))!);
        File.WriteAllText(file, JsonSerializer.Serialize(profile));
    }
}
