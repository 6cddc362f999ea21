/*
 * Builds a PKCE-style pair: a random verifier and its SHA-256 challenge, both base64url, plus a
 * device id that defaults to a new GUID. MatchesChallenge recomputes the hash from CodeVerifier
 * and compares it in fixed time.
 */
using System.Security.Cryptography;
using System.Text;

namespace EvveTec.Launcher.Auth;

public sealed record DeviceAuthorizationChallenge(string DeviceId, string CodeVerifier, string CodeChallenge)
{
    public static DeviceAuthorizationChallenge Create(string? deviceId = null)
    {
        var verifier = Base64UrlEncode(RandomNumberGenerator.GetBytes(64));
        var challenge = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(verifier)));
        return new DeviceAuthorizationChallenge(deviceId ?? Guid.NewGuid().ToString("D"), verifier, challenge);
    }

    public bool MatchesChallenge()
    {
        var computed = Base64UrlEncode(SHA256.HashData(Encoding.ASCII.GetBytes(CodeVerifier)));
        return CryptographicOperations.FixedTimeEquals(Encoding.ASCII.GetBytes(computed), Encoding.ASCII.GetBytes(CodeChallenge));
    }

    /// <summary>
    /// URL-safe alphabet with no '=' padding, so 64 random bytes give an 86-character verifier and
    /// a 32-byte hash gives a 43-character challenge.
    /// </summary>
    private static string Base64UrlEncode(ReadOnlySpan<byte> value)
        => Convert.ToBase64String(value)
            .TrimEnd('=')
            .Replace('+', '-')
            .Replace('/', '_');
}
