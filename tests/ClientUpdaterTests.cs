/*
 * Runs the client updater against a local host that serves a signed manifest and release files.
 * Each test verifies the manifest, scans a client folder, then applies the scan. The tests check
 * byte-exact installs, repair and deletion, rejection of served bytes whose hash fails, and
 * refusal of a lower channel promotion.
 */
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Core;
using EvveTec.Launcher.Update;

namespace EvveTec.Launcher.Tests;

public class ClientUpdaterTests
{
    /// <summary>
    /// Returns the host, its verified manifest, an updater on the host's HttpClient and an empty
    /// client folder inside the host's folder; the caller must dispose the host.
    /// </summary>
    private static async Task<(StubHost Host, UpdateManifest Manifest, ClientUpdater Updater, string Root)> StartAsync()
    {
        var host = await StubHost.StartAsync();
        var manifest = await new ManifestClient(host.Http).DownloadVerifiedAsync(new Uri(host.Profile.UpdateManifestUrl), host.Profile.ManifestPublicKeyPem!);
        return (host, manifest, new ClientUpdater(host.Http), Directory.CreateDirectory(host.Folder.Combine("client")).FullName);
    }

    /// <summary>
    /// The scan must run first because apply takes its changed and delete lists. Progress reports
    /// are kept only when a list is passed.
    /// </summary>
    private static async Task UpdateAsync(ClientUpdater updater, string root, UpdateManifest manifest, List<LauncherProgress>? seen = null)
    {
        var scan = await updater.ScanAsync(root, manifest);
        await updater.ApplyAsync(root, manifest, scan, new ImmediateProgress<LauncherProgress>(progress => seen?.Add(progress)));
    }

    [Fact]
    public async Task InstallsIntoAnEmptyFolder()
    {
        var (host, manifest, updater, root) = await StartAsync();
        await using var _ = host;
        var seen = new List<LauncherProgress>();
        await UpdateAsync(updater, root, manifest, seen);

        foreach (var file in manifest.Files)
            Assert.Equal(File.ReadAllBytes(Path.Combine(host.ReleaseFolder, file.Path)), File.ReadAllBytes(SafePath.ResolveInside(root, file.Path)));
        // A successful apply records the manifest's promotion number and release id under the
        // stable key.
        Assert.Equal(new ChannelPromotionState.Mark(manifest.ChannelPromotion!.Value, manifest.ReleaseId), ChannelPromotionState.Read(root)["stable"]);
        // The last report ends the download stage at 100 percent, with completed bytes equal to
        // the manifest's total.
        Assert.Equal((LauncherStage.Downloading, manifest.TotalBytes, manifest.TotalBytes, 100d), (seen[^1].Stage, seen[^1].CompletedBytes, seen[^1].TotalBytes, seen[^1].Percent));
        var again = await updater.ScanAsync(root, manifest);
        Assert.Empty(again.ChangedFiles);
        Assert.Equal(0, again.ChangedBytes);
    }

    [Fact]
    public async Task RepairsAChangedFileAndRemovesDeletedOnes()
    {
        var (host, manifest, updater, root) = await StartAsync();
        await using var _ = host;
        await UpdateAsync(updater, root, manifest);
        var executable = SafePath.ResolveInside(root, "system/L2.exe");
        File.AppendAllText(executable, "tampered");
        File.WriteAllText(Path.Combine(root, "old.dat"), "left over");
        // Only old.dat exists, so the scan lists just that file for deletion and skips
        // never-there.dat without failing.
        manifest = manifest with { Delete = ["old.dat", "never-there.dat"] };

        var scan = await updater.ScanAsync(root, manifest);
        Assert.Equal(["system/L2.exe"], scan.ChangedFiles.Select(file => file.Path));
        Assert.Equal(["old.dat"], scan.DeleteFiles);
        await updater.ApplyAsync(root, manifest, scan, new ImmediateProgress<LauncherProgress>(_ => { }));

        Assert.Equal(File.ReadAllBytes(Path.Combine(host.ReleaseFolder, "system", "L2.exe")), File.ReadAllBytes(executable));
        Assert.False(File.Exists(Path.Combine(root, "old.dat")));
    }

    [Fact]
    public async Task RefusesServedBytesThatDoNotMatchTheirHash()
    {
        var (host, manifest, updater, root) = await StartAsync();
        await using var _ = host;
        var served = Path.Combine(host.ReleaseFolder, "system", "L2.exe");
        // Flipping the lowest bit of each byte keeps the size but breaks the hash the manifest
        // carries.
        File.WriteAllBytes(served, File.ReadAllBytes(served).Select(b => (byte)(b ^ 1)).ToArray());

        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync(updater, root, manifest));
        // When verification fails, no file reaches the client folder outside .l2ai-launcher, and
        // no promotion is recorded.
        Assert.DoesNotContain(Directory.EnumerateFiles(root, "*", SearchOption.AllDirectories), path => !path.Contains(".l2ai-launcher"));
        Assert.Empty(ChannelPromotionState.Read(root));
    }

    [Fact]
    public async Task RefusesAnOlderPromotionBeforeWritingAnything()
    {
        var (host, manifest, updater, root) = await StartAsync();
        await using var _ = host;
        await UpdateAsync(updater, root, manifest);
        var executable = SafePath.ResolveInside(root, "system/L2.exe");
        File.Delete(executable);

        // This promotion is one below the recorded one. The executable was deleted, so if it stays
        // absent, the refusal came before any write.
        var older = manifest with { ReleaseId = "stub-older", ChannelPromotion = manifest.ChannelPromotion - 1 };
        await Assert.ThrowsAsync<InvalidDataException>(() => UpdateAsync(updater, root, older));
        Assert.False(File.Exists(executable));
        Assert.Equal(manifest.ReleaseId, ChannelPromotionState.Read(root)["stable"].ReleaseId);
    }
}
