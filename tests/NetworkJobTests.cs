/*
 * Exercises the network-facing parts against a local host started per test and disposed through
 * await using. It covers identity sign-in, restore and sign-out, and the device poll states. It
 * also covers manifest signature checks, cached news and status, diagnostics with the support
 * bundle, the voice gateway session, and the game tunnel with its gateway rules.
 */
using System.IO.Compression;
using System.Net.Sockets;
using System.Security.Cryptography;
using EvveTec.Game.Services;
using EvveTec.Launcher.App;
using EvveTec.Launcher.Auth;
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Diagnostics;
using EvveTec.Launcher.Infrastructure;
using EvveTec.Launcher.Stubs;
using EvveTec.Launcher.Update;
using EvveTec.Launcher.Voice;

namespace EvveTec.Launcher.Tests;

public class NetworkJobTests
{
    private static Task<UpdateManifest> ManifestAsync(StubHost host, string? publicKey = null) =>
        new ManifestClient(host.Http).DownloadVerifiedAsync(new Uri(host.Profile.UpdateManifestUrl), publicKey ?? host.Profile.ManifestPublicKeyPem!);

    /// <summary>
    /// Polls up to 100 times, 50 ms apart (about five seconds), then asserts once more so a timeout
    /// fails as an assertion.
    /// </summary>
    private static async Task Eventually(Func<bool> condition)
    {
        for (var i = 0; i < 100 && !condition(); i++) await Task.Delay(50);
        Assert.True(condition());
    }

    [Fact]
    public async Task SignInRestoresAndSignsOut()
    {
        await using var host = await StubHost.StartAsync();
        var store = new MemoryCredentialStore();
        var user = (await host.SignInAsync(store)).User!;

        // A second session over the same store restores from the saved credential without signing
        // in again.
        var restored = new LauncherIdentitySession(host.Http, host.Profile.IdentityApiUrl, host.Profile.LauncherVersion, store);
        Assert.True(await restored.RestoreAsync());
        Assert.Equal(user.UserId, restored.User!.UserId);
        // A bare 404 is an API error by its status; the revoke endpoint's 204 No Content is no result.
        Assert.Equal(System.Net.HttpStatusCode.NotFound, (await Assert.ThrowsAsync<IdentityApiException>(() => restored.GetIdentityAsync<object>("no-such-endpoint"))).StatusCode);
        // The ../ path resolves against the identity API base URL to the token revoke endpoint
        // beside it.
        Assert.Null(await restored.PostAsync<object>("../launcher/token/revoke", new RevokeLauncherTokenRequest("unknown", restored.DeviceId)));

        // The credential is copied before sign-out and written back afterwards. The later restore
        // then fails, which shows sign-out revoked the credential on the server, not only in the
        // store.
        var revoked = store.ReadLauncherCredential()!;
        await restored.SignOutAsync();
        Assert.Null(store.ReadLauncherCredential());
        store.WriteLauncherCredential(revoked);
        var afterSignOut = new LauncherIdentitySession(host.Http, host.Profile.IdentityApiUrl, host.Profile.LauncherVersion, store);
        Assert.False(await afterSignOut.RestoreAsync());
        Assert.False(afterSignOut.IsSignedIn);
    }

    [Fact]
    public async Task DevicePollMapsTheServiceAnswers()
    {
        await using var host = await StubHost.StartAsync();
        var client = new DeviceAuthorizationClient(host.Http, host.Profile.IdentityApiUrl);
        var challenge = DeviceAuthorizationChallenge.Create();
        var started = await client.StartAsync(challenge, "  ", "2.0.0");

        // Before the verification URI is opened, the poll answers Pending with no tokens.
        var pending = await client.PollAsync(started.DeviceCode, challenge.CodeVerifier);
        Assert.Equal((DeviceAuthorizationState.Pending, null), (pending.State, pending.Tokens));
        // Fetching the verification URI approves the request, as a user would in a browser.
        await host.Http.GetStringAsync(started.VerificationUriComplete);
        // A wrong code verifier is answered Denied, and after that the correct verifier gets
        // Expired.
        Assert.Equal(DeviceAuthorizationState.Denied, (await client.PollAsync(started.DeviceCode, "another verifier")).State);
        Assert.Equal(DeviceAuthorizationState.Expired, (await client.PollAsync(started.DeviceCode, challenge.CodeVerifier)).State);

        var unsigned = new LauncherIdentitySession(host.Http, host.Profile.IdentityApiUrl, "2.0.0", new MemoryCredentialStore());
        // With no stored credential, GetAccessTokenAsync throws with a message asking to sign in.
        Assert.Equal("Sign in to EvveTec first.", (await Assert.ThrowsAsync<InvalidOperationException>(() => unsigned.GetAccessTokenAsync())).Message);
        // Refreshing an unknown token surfaces as an API error with status 401.
        Assert.Equal(System.Net.HttpStatusCode.Unauthorized, (await Assert.ThrowsAsync<IdentityApiException>(() => client.RefreshAsync("unknown", challenge.DeviceId))).StatusCode);
    }

    [Fact]
    public async Task ManifestIsVerifiedThroughTheSignedChannel()
    {
        await using var host = await StubHost.StartAsync();
        var manifest = await ManifestAsync(host);
        Assert.NotNull(manifest.ChannelPromotion);
        Assert.Contains(manifest.Files, file => file.Path == "system/L2.exe");

        using var otherKey = RSA.Create(2048);
        // The host's signature fails verification against a freshly generated 2048-bit RSA public
        // key.
        await Assert.ThrowsAsync<CryptographicException>(() => ManifestAsync(host, otherKey.ExportSubjectPublicKeyInfoPem()));
    }

    [Fact]
    public async Task NewsAreCachedAndStatusIsRead()
    {
        await using var host = await StubHost.StartAsync();
        // Fetching the feed also writes the news cache file under the host's data paths.
        var news = await new NewsClient(host.Http, host.Paths).GetLatestAsync(new Uri(host.Profile.NewsFeedUrl));
        Assert.Equal("season-open", news[0].Id);
        Assert.True(File.Exists(host.Paths.NewsCacheFile));

        var status = await new PublicStatusClient(host.Http).GetAsync(new Uri(host.Profile.StatusUrl));
        Assert.True(status.Online);
        Assert.Equal(0, status.PlayersOnline);
        Assert.StartsWith("stub-", status.Release);
    }

    [Fact]
    public async Task DiagnosticsCheckTheServicesAndBundleTheNewestLogs()
    {
        await using var host = await StubHost.StartAsync();
        var manifest = await ManifestAsync(host);
        // In this setup the login server TCP check fails while the other checks asserted here
        // pass.
        var checks = await new DiagnosticsRunner(host.Http).RunAsync(host.Folder.Combine("client"), new Uri(host.Profile.WebsiteUrl), manifest.Game, manifest.Voice);
        var passed = checks.ToDictionary(check => check.Name, check => check.Passed);
        Assert.True(passed["Client folder writable"] && passed["Website HTTPS"] && passed["Website DNS"] && passed["Voice Gateway health"]);
        Assert.False(passed["Login server TCP"]);

        // Four logs get rising last-write times, and the bundle takes only the three newest.
        for (var day = 1; day <= 4; day++)
        {
            var log = Path.Combine(host.Paths.LogRoot, $"launcher-2026120{day}.log");
            File.WriteAllText(log, "day " + day);
            File.SetLastWriteTimeUtc(log, new DateTime(2026, 12, day, 0, 0, 0, DateTimeKind.Utc));
        }
        var bundle = DiagnosticsRunner.CreateSupportBundle(host.Folder.Combine("desktop"), host.Paths.LogRoot, checks);
        using var zip = ZipFile.OpenRead(bundle);
        // Entry names are turned to forward slashes and sorted, so the comparison ignores platform
        // separators and archive order.
        Assert.Equal(["diagnostics.txt", "logs/launcher-20261202.log", "logs/launcher-20261203.log", "logs/launcher-20261204.log"],
            zip.Entries.Select(entry => entry.FullName.Replace('\\', '/')).Order());
        using var report = new StreamReader(zip.GetEntry("diagnostics.txt")!.Open());
        // Each check is written to the report, with failed ones shown as FAIL followed by the
        // check name.
        Assert.Contains("FAIL | Login server TCP", report.ReadToEnd());
    }

    [Fact]
    public async Task VoiceConnectsWithASignedInTokenOnly()
    {
        await using var host = await StubHost.StartAsync();
        var manifest = await ManifestAsync(host);
        var session = await host.SignInAsync();

        await using var voice = new VoiceGatewaySession();
        // Connecting uses the access token from the signed-in session.
        await voice.ConnectAsync(manifest.Voice, await session.GetAccessTokenAsync());
        await Eventually(() => voice.IsConnected);
        // A second press while the first one's stt_start is in flight is ignored, not a second capture.
        var talking = voice.StartPushToTalkAsync(0);
        Assert.True(voice.StartPushToTalkAsync(0).IsCompletedSuccessfully);
        await Assert.ThrowsAsync<DllNotFoundException>(() => talking); // the microphone is a Windows device
        voice.StopPushToTalk();

        await using var expired = new VoiceGatewaySession();
        var statuses = new List<string>();
        // StatusChanged may run on another thread, so the list is locked for both the write and
        // the read.
        expired.StatusChanged += (_, status) => { lock (statuses) statuses.Add(status); };
        // ConnectAsync returns normally with a rejected token. The expiry shows up later as a
        // status message and a dropped connection.
        await expired.ConnectAsync(manifest.Voice, "unknown-token");
        await Eventually(() => { lock (statuses) return statuses.Contains("VOICE SESSION EXPIRED - CONNECT AGAIN"); });
        Assert.False(expired.IsConnected);

        // A plain ws URL on a remote host is refused when connecting.
        await Assert.ThrowsAsync<InvalidOperationException>(() => expired.ConnectAsync(new VoiceSettings { WebsocketUrl = "ws://voice.example/" }, "token"));
    }

    [Fact]
    public void TunnelTakesTheSignedGatewayOrALoopbackLabOnly()
    {
        // Only the transport constructor's checks run here, so this session is never signed in.
        var tickets = new SessionTicketClient(new LauncherIdentitySession(new HttpClient(), "https://identity.example/", "2.0.0", new MemoryCredentialStore()));
        _ = new LocalGameTransport(tickets, new Uri("wss://game-gateway.example/"));
        _ = new LocalGameTransport(tickets, new Uri("ws://127.0.0.1:5080/"), loopbackLab: true);
        // These are refused: plain ws to loopback without the lab flag, another secure host, the
        // accepted host with an extra path, and, even in lab mode, the name localhost instead of
        // 127.0.0.1.
        foreach (var (gateway, lab) in new[] { ("ws://127.0.0.1:5080/", false), ("wss://other.example/", false), ("wss://game-gateway.example/path", false), ("ws://localhost:5080/", true) })
            Assert.Throws<ArgumentException>(() => new LocalGameTransport(tickets, new Uri(gateway), lab));
    }

    [Fact]
    public async Task GameTunnelRelaysBytesAndReportsARefusedTicket()
    {
        await using var host = await StubHost.StartAsync();
        var tickets = new SessionTicketClient(await host.SignInAsync());

        await using (var transport = new LocalGameTransport(tickets, new Uri(host.GatewayUrl), loopbackLab: true))
        {
            // Start(0, 0) binds listening ports whose actual numbers are read back from Ports.
            transport.Start(0, 0);
            using var client = new TcpClient();
            await client.ConnectAsync("127.0.0.1", transport.Ports[0]);
            var stream = client.GetStream();
            await stream.WriteAsync("login packet"u8.ToArray());
            var echoed = new byte[12];
            // The host's gateway echoes the twelve bytes back. The ten-second limit turns a
            // stalled relay into a failure instead of a hang.
            await stream.ReadExactlyAsync(echoed).AsTask().WaitAsync(TimeSpan.FromSeconds(10));
            Assert.Equal("login packet"u8.ToArray(), echoed);
        }

        // A second host's gateway gets the ticket issued by the first host's identity service. The
        // connection on Ports[1] must then raise ConnectionLost within ten seconds.
        await using var otherGateway = await StubHost.StartAsync();
        await using var refused = new LocalGameTransport(tickets, new Uri(otherGateway.GatewayUrl), loopbackLab: true);
        var lost = new TaskCompletionSource();
        refused.ConnectionLost += (_, _) => lost.TrySetResult();
        refused.Start(0, 0);
        using var player = new TcpClient();
        await player.ConnectAsync("127.0.0.1", refused.Ports[1]);
        await lost.Task.WaitAsync(TimeSpan.FromSeconds(10));
    }
}
