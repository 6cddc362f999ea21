// Stand-in for the Windows Credential Manager (WindowsCredentialStore), which exists on Windows only:
// keeps the launcher credential in memory, for tests and Linux runs.
using EvveTec.Launcher.Auth;
using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Stubs;

public sealed class MemoryCredentialStore : ILauncherCredentialStore
{
    private LauncherCredential? stored;

    public LauncherCredential? ReadLauncherCredential() => stored;

    public void WriteLauncherCredential(LauncherCredential credential) => stored = credential;

    public void DeleteLauncherCredential() => stored = null;
}
