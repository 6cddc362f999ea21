using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Auth;

/// <summary>
/// Where the launcher keeps its one credential between runs; Read gives null when nothing is stored.
/// </summary>
public interface ILauncherCredentialStore
{
    LauncherCredential? ReadLauncherCredential();
    void WriteLauncherCredential(LauncherCredential credential);
    void DeleteLauncherCredential();
}
