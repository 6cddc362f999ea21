// Runs on Windows only: the Credential Manager calls of advapi32.dll exist nowhere else.
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.ComTypes;
using System.Text;
using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Auth;

/// <summary>
/// Keeps the launcher credential as one generic credential of the Windows Credential Manager: the
/// DeviceId is its user name and the refresh token its secret, so neither is written to a file.
/// </summary>
public sealed class WindowsCredentialStore : ILauncherCredentialStore
{
    /// <summary>
    /// There is one fixed target, so each Windows user on the machine holds at most one launcher
    /// credential.
    /// </summary>
    private const string Target = "EvveTec.Launcher";
    /// <summary>
    /// These are the Win32 values of CRED_TYPE_GENERIC, CRED_PERSIST_LOCAL_MACHINE and
    /// ERROR_NOT_FOUND.
    /// </summary>
    private const int CredTypeGeneric = 1;
    private const int CredPersistLocalMachine = 2;
    private const int ErrorNotFound = 1168;

    public LauncherCredential? ReadLauncherCredential()
    {
        // A missing credential makes CredRead fail with ERROR_NOT_FOUND and gives null. Any other
        // failure throws with its Win32 code.
        if (!CredRead(Target, CredTypeGeneric, 0, out var handle))
        {
            var error = Marshal.GetLastWin32Error();
            return error == ErrorNotFound ? null : throw new Win32Exception(error);
        }
        try
        {
            var stored = Marshal.PtrToStructure<NativeCredential>(handle);
            // The blob holds UTF-16 bytes as written below, so the byte size divided by two is the
            // character count. For example, a 64-character token is 128 bytes. A size of zero
            // gives an empty string without reading the pointer.
            var secret = stored.CredentialBlobSize == 0 ? "" : Marshal.PtrToStringUni(stored.CredentialBlob, (int)stored.CredentialBlobSize / 2);
            return new LauncherCredential(stored.UserName ?? "", secret);
        }
        finally
        {
            // This frees the buffer CredRead allocated, after the values have been read out of it.
            CredFree(handle);
        }
    }

    public void WriteLauncherCredential(LauncherCredential credential)
    {
        var secret = Encoding.Unicode.GetBytes(credential.RefreshToken);
        // The unmanaged copy of the secret lives only for the CredWrite call and is freed in the
        // finally block even when the write throws.
        var blob = Marshal.AllocHGlobal(secret.Length);
        try
        {
            Marshal.Copy(secret, 0, blob, secret.Length);
            var native = new NativeCredential
            {
                Type = CredTypeGeneric, TargetName = Target, UserName = credential.DeviceId,
                CredentialBlob = blob, CredentialBlobSize = (uint)secret.Length, Persist = CredPersistLocalMachine
            };
            // CredWrite replaces an existing credential with the same target and type, so signing
            // in again overwrites the stored one.
            if (!CredWrite(ref native, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally
        {
            Marshal.FreeHGlobal(blob);
        }
    }

    /// <summary>
    /// Deleting what was never stored is not an error, so sign-out works on a first run too.
    /// </summary>
    public void DeleteLauncherCredential()
    {
        if (!CredDelete(Target, CredTypeGeneric, 0) && Marshal.GetLastWin32Error() is var error and not ErrorNotFound)
            throw new Win32Exception(error);
    }

    /// <summary>
    /// The fields must stay in the order of the Win32 CREDENTIALW structure, because they are
    /// marshalled one after another.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        public FILETIME LastWritten;
        public uint CredentialBlobSize;
        public IntPtr CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public IntPtr Attributes;
        public string? TargetAlias;
        public string? UserName;
    }

    [DllImport("advapi32.dll", EntryPoint = "CredReadW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredRead(string target, int type, int flags, out IntPtr credential);

    [DllImport("advapi32.dll", EntryPoint = "CredWriteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredWrite(ref NativeCredential credential, int flags);

    [DllImport("advapi32.dll", EntryPoint = "CredDeleteW", CharSet = CharSet.Unicode, SetLastError = true)]
    private static extern bool CredDelete(string target, int type, int flags);

    [DllImport("advapi32.dll")]
    private static extern void CredFree(IntPtr buffer);
}
