using System.Security.Cryptography;
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Core;

namespace EvveTec.Launcher.Update;

/// <summary>
/// Installs, updates and repairs the game client from a verified manifest: a scan finds what
/// differs on disk, and an apply fetches only that, each file checked before it takes its place.
/// </summary>
public sealed class ClientUpdater
{
    private readonly HttpClient _http;
    public ClientUpdater(HttpClient http) { _http = http; }

    /// <summary>
    /// A file is changed when it is missing or its size or SHA-256 differs; delete entries count only
    /// when they exist on disk.
    /// </summary>
    public async Task<ScanResult> ScanAsync(string clientRoot, UpdateManifest manifest, CancellationToken token = default)
    {
        var changed = new List<ManifestFile>();
        foreach (var file in manifest.Files)
        {
            var path = SafePath.ResolveInside(clientRoot, file.Path);
            if (!File.Exists(path) || new FileInfo(path).Length != file.Size || !await HashMatchesAsync(path, file, token).ConfigureAwait(false))
                changed.Add(file);
        }
        var deletes = manifest.Delete.Where(entry => File.Exists(SafePath.ResolveInside(clientRoot, entry))).ToArray();
        return new ScanResult(changed, deletes, changed.Sum(file => file.Size));
    }

    /// <summary>
    /// Holds the root's update lock throughout, and checks the channel promotion before any file
    /// changes, so a downgrade leaves the installation as it was. The receipt is written last.
    /// </summary>
    public async Task ApplyAsync(string clientRoot, UpdateManifest manifest, ScanResult scan, IProgress<LauncherProgress> progress, CancellationToken token = default)
    {
        using var updateLock = ClientRootUpdateLock.Acquire(clientRoot);
        ChannelPromotionState.Validate(clientRoot, manifest);
        long completed = 0;
        foreach (var file in scan.ChangedFiles)
        {
            updateLock.EnsureRoot(clientRoot);
            var target = SafePath.ResolveInside(clientRoot, file.Path);
            var uri = new Uri(file.Url, UriKind.Absolute);
            EndpointPolicy.EnsureSecureOrLoopback(uri);
            Directory.CreateDirectory(Path.GetDirectoryName(target)!);
            // The download lands beside its target, so the final move stays on one volume.
            var temp = target + "." + Guid.NewGuid().ToString("N") + ".tmp";
            try
            {
                using (var response = await _http.GetAsync(uri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    await using var input = await response.Content.ReadAsStreamAsync(token).ConfigureAwait(false);
                    await using var output = new FileStream(temp, FileMode.CreateNew, FileAccess.Write, FileShare.None);
                    var buffer = new byte[81920];
                    long written = 0;
                    // No more than the declared size is read, so an oversized body cannot fill the disk.
                    while (written < file.Size)
                    {
                        int read = await input.ReadAsync(buffer.AsMemory(0, (int)Math.Min(buffer.Length, file.Size - written)), token).ConfigureAwait(false);
                        if (read == 0) break;
                        await output.WriteAsync(buffer.AsMemory(0, read), token).ConfigureAwait(false);
                        written += read;
                        progress.Report(new LauncherProgress(LauncherStage.Downloading, "Downloading " + file.Path,
                            scan.ChangedBytes == 0 ? 100 : (completed + written) * 100d / scan.ChangedBytes, completed + written, scan.ChangedBytes));
                    }
                    if (written != file.Size) throw new InvalidDataException($"Download is shorter than the manifest says: {file.Path}");
                }
                if (!await HashMatchesAsync(temp, file, token).ConfigureAwait(false))
                    throw new InvalidDataException($"Downloaded file does not match its SHA-256: {file.Path}");
                File.Move(temp, target, true);
                if (file.SourceLastWriteUtcTicks != 0)
                    File.SetLastWriteTimeUtc(target, new DateTime(file.SourceLastWriteUtcTicks, DateTimeKind.Utc));
            }
            finally
            {
                if (File.Exists(temp)) File.Delete(temp);
            }
            completed += file.Size;
        }
        foreach (var entry in scan.DeleteFiles)
            File.Delete(SafePath.ResolveInside(clientRoot, entry));
        await ChannelPromotionState.CommitReceiptAsync(clientRoot, manifest, manifest.Files.Select(file => file.Path), token).ConfigureAwait(false);
    }

    private static async Task<bool> HashMatchesAsync(string path, ManifestFile file, CancellationToken token)
    {
        await using var stream = File.OpenRead(path);
        var hash = await SHA256.HashDataAsync(stream, token).ConfigureAwait(false);
        return string.Equals(Convert.ToHexString(hash), file.Sha256, StringComparison.OrdinalIgnoreCase);
    }
}
