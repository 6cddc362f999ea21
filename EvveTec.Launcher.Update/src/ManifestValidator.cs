using System.Linq;
using EvveTec.Launcher.Core;
using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Update;

public static class ManifestValidator
{
    /// <summary>
    /// Throws InvalidDataException on the first rule broken; it runs only after the signature has
    /// been verified.
    /// </summary>
    public static void Validate(UpdateManifest manifest)
    {
        if (manifest.SchemaVersion is not (1 or 2))
        {
            throw new InvalidDataException("Unsupported manifest schema.");
        }

        // A release id with a slash, backslash or colon is rejected because it can end up in file
        // paths.
        if (string.IsNullOrWhiteSpace(manifest.ReleaseId) || manifest.ReleaseId.IndexOfAny(['/', '\\', ':']) >= 0)
        {
            throw new InvalidDataException("Unsafe release id.");
        }

        if (string.IsNullOrWhiteSpace(manifest.Game.Host) || string.IsNullOrWhiteSpace(manifest.Game.Executable))
        {
            throw new InvalidDataException("Manifest game profile is incomplete.");
        }

        // Called for its exception only: an executable path that fails normalization rejects the
        // whole manifest.
        _ = SafePath.NormalizeRelative(manifest.Game.Executable);
        if (manifest.Game.LoginPort is <= 0 or > 65535)
        {
            throw new InvalidDataException("Invalid login port.");
        }

        if (!string.IsNullOrWhiteSpace(manifest.Game.TransportGateway))
        {
            var gateway = new Uri(manifest.Game.TransportGateway, UriKind.Absolute);
            // A signed transport gateway is accepted only as the exact fixed WSS origin at path
            // root, and then the game must target the local loopback login port 2106, with
            // arguments empty or exactly IP=127.0.0.1.
            if (gateway.Scheme != "wss" || gateway.Host != "game-gateway.example" || gateway.Port != 443
                || gateway.UserInfo.Length != 0 || gateway.Query.Length != 0 || gateway.Fragment.Length != 0 || gateway.AbsolutePath != "/"
                || manifest.Game.Host != "127.0.0.1" || manifest.Game.LoginPort != 2106
                || (!string.IsNullOrWhiteSpace(manifest.Game.Arguments)
                    && !manifest.Game.Arguments.Equals("IP=127.0.0.1", StringComparison.OrdinalIgnoreCase)))
            {
                throw new InvalidDataException("Invalid signed game transport configuration.");
            }
        }

        if (!string.IsNullOrWhiteSpace(manifest.Voice.WebsocketUrl))
        {
            EndpointPolicy.EnsureSecureWebSocketOrLoopback(new Uri(manifest.Voice.WebsocketUrl, UriKind.Absolute));
        }

        if (!string.IsNullOrWhiteSpace(manifest.Voice.HealthUrl))
        {
            EndpointPolicy.EnsureSecureOrLoopback(new Uri(manifest.Voice.HealthUrl, UriKind.Absolute));
        }

        // The declared count must equal the list length, so entries cannot be silently dropped or
        // added.
        if (manifest.FileCount != manifest.Files.Count)
        {
            throw new InvalidDataException("fileCount mismatch.");
        }

        var paths = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        long total = 0;
        foreach (var file in manifest.Files)
        {
            _ = SafePath.NormalizeRelative(file.Path);
            // Paths are compared case-insensitively, so "Data/a.bin" and "data/A.bin" count as
            // duplicates.
            if (!paths.Add(file.Path))
            {
                throw new InvalidDataException($"Duplicate manifest path: {file.Path}");
            }

            // Sha256 must be exactly 64 hex characters, in either case.
            if (file.Size < 0 || file.Sha256.Length != 64 || !file.Sha256.All(Uri.IsHexDigit))
            {
                throw new InvalidDataException($"Invalid manifest file: {file.Path}");
            }

            EndpointPolicy.EnsureSecureOrLoopback(new Uri(file.Url, UriKind.Absolute));
            // checked makes an overflowing sum of sizes throw rather than wrap around and match
            // totalBytes by accident.
            total = checked(total + file.Size);
        }

        if (total != manifest.TotalBytes)
        {
            throw new InvalidDataException("totalBytes mismatch.");
        }

        // Delete entries must pass the same path rules as files before anything is removed.
        foreach (var deleted in manifest.Delete)
        {
            _ = SafePath.NormalizeRelative(deleted);
        }
    }
}
