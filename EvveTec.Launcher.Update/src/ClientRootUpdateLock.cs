using EvveTec.Launcher.Core;

namespace EvveTec.Launcher.Update;

/// <summary>
/// Full-root update lock for 7z/archive installations. The lock covers staging/extraction and commit (never the
/// game/session), so a second launcher cannot interleave with the runtime, backup, state, taskkill or synced folders.
/// </summary>
public sealed class ClientRootUpdateLock : IDisposable
{
    private readonly FileStream stream; private readonly string root;
    private ClientRootUpdateLock(string root, FileStream stream) { this.root = root; this.stream = stream; }

    public static ClientRootUpdateLock Acquire(string clientRoot)
    {
        // Trailing separators are trimmed so "C:\Game\" and "C:\Game" give the same root for
        // EnsureRoot.
        string root = Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
        Directory.CreateDirectory(SafePath.ResolveInside(root, ".l2ai-launcher"));
        string path = SafePath.ResolveInside(root, ".l2ai-launcher/update.lock");
        // The lock is held for as long as this stream stays open. Only an IOException from opening
        // it is reported as a concurrent update.
        try { return new ClientRootUpdateLock(root, new FileStream(path, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None)); }
        catch (IOException exception) { throw new IOException("Another launcher is updating this game installation.", exception); }
    }
    public void EnsureRoot(string clientRoot)
    {
        // Roots compare without regard to case, whereas channel names elsewhere compare ordinally.
        if (!string.Equals(root, Path.GetFullPath(clientRoot).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar), StringComparison.OrdinalIgnoreCase))
            throw new InvalidOperationException("Update lock belongs to a different game installation.");
        // CanWrite turns false once the stream is disposed, so a lock used after Dispose is
        // rejected here.
        if (!stream.CanWrite) throw new ObjectDisposedException(nameof(ClientRootUpdateLock));
    }
    public void Dispose() => stream.Dispose();
}
