/*
 * Checks the launcher's update rules against hand-built manifests. A known-good manifest is copied
 * with one field broken at a time, and each copy must be refused with the expected exception type.
 * Endpoint rules are tested on their own. The channel promotion receipt is written into a
 * temporary client root and read back, and the per-root update lock is taken twice to show the
 * second taker fails.
 */
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Update;

namespace EvveTec.Launcher.Tests;

public class UpdateRulesTests
{
    /// <summary>
    /// Baseline that passes validation: its single file's size of 3 matches TotalBytes, and its
    /// hash and https URL are well formed, so each broken case below breaks only one rule.
    /// </summary>
    private static readonly UpdateManifest Valid = new()
    {
        ReleaseId = "r1",
        Game = new GameSettings { Host = "127.0.0.1" },
        FileCount = 1,
        TotalBytes = 3,
        Files = [new ManifestFile { Path = "system/a.dat", Size = 3, Sha256 = new string('a', 64), Url = "https://cdn.example/a.dat" }],
    };

    [Fact]
    public void ManifestValidatorRefusesEachBrokenRule()
    {
        ManifestValidator.Validate(Valid);
        // The test expects a gateway on this host to pass with a loopback game host, and expects
        // both another gateway host and a non-loopback game host behind this gateway to be
        // refused.
        ManifestValidator.Validate(Valid with { Game = Valid.Game with { TransportGateway = "wss://game-gateway.example/", Arguments = "IP=127.0.0.1" } });

        var file = Valid.Files[0];
        UpdateManifest[] broken =
        [
            Valid with { SchemaVersion = 3 },
            Valid with { ReleaseId = "r/1" },
            Valid with { Game = Valid.Game with { Executable = "../L2.exe" } },
            Valid with { Game = Valid.Game with { LoginPort = 70000 } },
            Valid with { Game = Valid.Game with { TransportGateway = "wss://other.example/" } },
            Valid with { Game = Valid.Game with { TransportGateway = "wss://game-gateway.example/", Host = "game.example" } },
            Valid with { FileCount = 2 },
            Valid with { Files = [file, file with { Path = "SYSTEM/A.dat" }], FileCount = 2, TotalBytes = 6 },
            Valid with { Files = [file with { Sha256 = "abc" }] },
            Valid with { TotalBytes = 4 },
            Valid with { Delete = ["../outside"] },
        ];
        foreach (var manifest in broken)
            Assert.Throws<InvalidDataException>(() => ManifestValidator.Validate(manifest));
        // Plain http and ws endpoints fail with InvalidOperationException rather than
        // InvalidDataException, the same type EndpointPolicy throws in the next test.
        Assert.Throws<InvalidOperationException>(() => ManifestValidator.Validate(Valid with { Files = [file with { Url = "http://cdn.example/a.dat" }] }));
        Assert.Throws<InvalidOperationException>(() => ManifestValidator.Validate(Valid with { Voice = new VoiceSettings { WebsocketUrl = "ws://voice.example/" } }));
    }

    [Fact]
    public void EndpointPolicyAllowsPlainSchemesOnLoopbackOnly()
    {
        foreach (var url in new[] { "https://cdn.example/x", "http://127.0.0.1:8080/x", "http://localhost/x", "http://[::1]/x" })
            EndpointPolicy.EnsureSecureOrLoopback(new Uri(url));
        Assert.Throws<InvalidOperationException>(() => EndpointPolicy.EnsureSecureOrLoopback(new Uri("http://cdn.example/x")));
        Assert.Throws<InvalidOperationException>(() => EndpointPolicy.EnsureSecureOrLoopback(new Uri("ftp://127.0.0.1/x")));

        EndpointPolicy.EnsureSecureWebSocketOrLoopback(new Uri("wss://voice.example/"));
        EndpointPolicy.EnsureSecureWebSocketOrLoopback(new Uri("ws://127.0.0.1:5080/voice"));
        Assert.Throws<InvalidOperationException>(() => EndpointPolicy.EnsureSecureWebSocketOrLoopback(new Uri("ws://voice.example/")));
    }

    [Fact]
    public async Task ChannelPromotionReceiptRefusesDowngradesAndCorruption()
    {
        using var root = new TempFolder();
        var release = Valid with { ReleaseId = "r5", ChannelPromotion = 5 };
        Assert.Empty(ChannelPromotionState.Read(root.Path));

        // After the commit, the receipt holds promotion 5 for r5 under the stable key. A higher
        // promotion is accepted and returned, and the same release passes again. A lower
        // promotion, another release at promotion 5, or a missing promotion is refused.
        await ChannelPromotionState.CommitReceiptAsync(root.Path, release, ["system/a.dat"]);
        Assert.Equal(new ChannelPromotionState.Mark(5, "r5"), ChannelPromotionState.Read(root.Path)["stable"]);
        Assert.Equal(6, ChannelPromotionState.Validate(root.Path, release with { ReleaseId = "r6", ChannelPromotion = 6 })["stable"].Promotion);
        ChannelPromotionState.Validate(root.Path, release);

        Assert.Throws<InvalidDataException>(() => ChannelPromotionState.Validate(root.Path, release with { ReleaseId = "r4", ChannelPromotion = 4 }));
        Assert.Throws<InvalidDataException>(() => ChannelPromotionState.Validate(root.Path, release with { ReleaseId = "other" }));
        Assert.Throws<InvalidDataException>(() => ChannelPromotionState.Validate(root.Path, release with { ChannelPromotion = null }));

        // Rewrites the receipt file in place with promotion 0 for the same release, so the refusal
        // comes from the stored value and not from the manifest.
        File.WriteAllText(root.Combine(".l2ai-launcher", "installed.json"), "{\"channelPromotions\":{\"stable\":{\"promotion\":0,\"releaseId\":\"r5\"}}}");
        Assert.Throws<InvalidDataException>(() => ChannelPromotionState.Validate(root.Path, release));
    }

    [Fact]
    public void UpdateLockIsHeldOncePerRoot()
    {
        using var root = new TempFolder();
        using var other = new TempFolder();
        // The trailing slash makes this path differ in text from the later ones, so the refusal
        // shows the lock is matched by root rather than by exact string.
        using (var held = ClientRootUpdateLock.Acquire(root.Path + "/"))
        {
            Assert.Contains("Another launcher", Assert.Throws<IOException>(() => ClientRootUpdateLock.Acquire(root.Path)).Message);
            held.EnsureRoot(root.Path);
            Assert.Throws<InvalidOperationException>(() => held.EnsureRoot(other.Path));
        }
        ClientRootUpdateLock.Acquire(root.Path).Dispose();
    }
}
