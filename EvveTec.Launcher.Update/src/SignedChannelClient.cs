using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Text.Json;
using EvveTec.Launcher.Contracts;

namespace EvveTec.Launcher.Update;

/// <summary>Fetches and verifies the active signed release selected by a mutable channel pointer.</summary>
public sealed class SignedChannelClient
{
    private readonly HttpClient _http;

    public SignedChannelClient(HttpClient http) { _http = http; }

    public static bool IsChannel(Uri uri)
    {
        // Only a single segment below /channel/ qualifies; a deeper path is treated as a plain
        // manifest URL.
        return uri.AbsolutePath.StartsWith("/channel/", StringComparison.Ordinal)
            && !uri.AbsolutePath["/channel/".Length..].Contains('/');
    }

    public async Task<UpdateManifest> DownloadVerifiedAsync(
        Uri channelUri,
        string publicKey,
        CancellationToken token = default)
    {
        EndpointPolicy.EnsureSecureOrLoopback(channelUri);
        // The channel name captured here must later equal the name inside the signed payload.
        Match match = ChannelPath.Match(channelUri.AbsolutePath);
        if (!match.Success || channelUri.Query.Length != 0 || channelUri.Fragment.Length != 0 || channelUri.UserInfo.Length != 0)
        {
            throw new InvalidDataException("Invalid signed channel endpoint.");
        }

        using var response = await _http.GetAsync(channelUri, HttpCompletionOption.ResponseHeadersRead, token).ConfigureAwait(false);
        response.EnsureSuccessStatusCode();
        var final = response.RequestMessage?.RequestUri;
        if (final is not null && (!string.Equals(final.Scheme, channelUri.Scheme, StringComparison.OrdinalIgnoreCase)
            || !string.Equals(final.Host, channelUri.Host, StringComparison.OrdinalIgnoreCase) || final.Port != channelUri.Port))
        {
            throw new InvalidDataException("Channel endpoint redirected outside its trusted origin.");
        }

        byte[] body = await ReadBoundedAsync(response.Content, 16 * 1024, token).ConfigureAwait(false);
        // Depth limits keep parsing of the unsigned envelope and the payload shallow.
        using var envelopeDoc = JsonDocument.Parse(body, new JsonDocumentOptions { MaxDepth = 8 });
        var envelope = StrictObject(envelopeDoc.RootElement, "schemaVersion", "payload", "signature");
        if (!envelope["schemaVersion"].TryGetInt32(out int version) || version != 1
            || envelope["payload"].ValueKind != JsonValueKind.String || envelope["signature"].ValueKind != JsonValueKind.String)
        {
            throw new InvalidDataException("Invalid signed channel envelope.");
        }

        byte[] payload;
        byte[] signature;
        try
        {
            payload = Convert.FromBase64String(envelope["payload"].GetString()!);
            signature = Convert.FromBase64String(envelope["signature"].GetString()!);
        }
        catch (FormatException ex)
        {
            throw new InvalidDataException("Invalid channel encoding.", ex);
        }
        // Payload is capped at 8 KiB and the signature at 1 KiB after decoding; empty values are
        // refused before any RSA work.
        if (payload.Length == 0 || payload.Length > 8 * 1024 || signature.Length == 0 || signature.Length > 1024)
        {
            throw new InvalidDataException("Invalid channel payload size.");
        }

        using var rsa = RSA.Create();
        ManifestClient.ImportPublicKey(rsa, publicKey);
        if (!rsa.VerifyData(payload, signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1))
        {
            throw new CryptographicException("Signed channel signature is invalid.");
        }

        using var payloadDoc = JsonDocument.Parse(payload, new JsonDocumentOptions { MaxDepth = 4 });
        var fields = StrictObject(payloadDoc.RootElement, "channel", "releaseId", "promotion");
        // Promotion must be a positive 64-bit integer.
        if (fields["channel"].ValueKind != JsonValueKind.String || fields["releaseId"].ValueKind != JsonValueKind.String
            || !fields["promotion"].TryGetInt64(out long promotion) || promotion <= 0)
        {
            throw new InvalidDataException("Invalid signed channel payload.");
        }
        string channel = fields["channel"].GetString()!;
        string releaseId = fields["releaseId"].GetString()!;
        if (!string.Equals(channel, match.Groups[1].Value, StringComparison.Ordinal) || !ReleaseId.IsMatch(releaseId))
        {
            throw new InvalidDataException("Signed channel identity mismatch.");
        }

        // The release URL is built only from the channel's own authority and a release id that
        // matched the strict pattern, so the id cannot add path segments or change the host.
        var releaseUri = new Uri(channelUri.GetLeftPart(UriPartial.Authority) + "/releases/" + releaseId + "/manifest.json");
        UpdateManifest manifest = await new ManifestClient(_http).DownloadVerifiedAsync(releaseUri, publicKey, token).ConfigureAwait(false);
        // The pointer and the release manifest are signed separately, so both the release id and
        // the channel must agree; otherwise a validly signed manifest from another channel could
        // be served under this pointer.
        if (!string.Equals(manifest.ReleaseId, releaseId, StringComparison.Ordinal)
            || !string.Equals(manifest.Channel, channel, StringComparison.Ordinal))
        {
            throw new InvalidDataException("Signed manifest does not match its channel promotion.");
        }
        // The promotion number from the signed pointer is carried on the returned manifest so
        // callers can compare it across fetches.
        return manifest with { ChannelPromotion = promotion };
    }

    private static Dictionary<string, JsonElement> StrictObject(JsonElement element, params string[] expected)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new InvalidDataException("Invalid channel object.");
        }
        var result = new Dictionary<string, JsonElement>(StringComparer.Ordinal);
        foreach (var property in element.EnumerateObject())
        {
            // Rejecting unknown and repeated property names stops a duplicate key from shadowing
            // the value that was checked; the count check then requires every expected name
            // exactly once.
            if (!expected.Contains(property.Name, StringComparer.Ordinal) || !result.TryAdd(property.Name, property.Value))
            {
                throw new InvalidDataException("Unexpected or duplicate channel property.");
            }
        }
        if (result.Count != expected.Length)
        {
            throw new InvalidDataException("Missing channel property.");
        }
        return result;
    }

    private static async Task<byte[]> ReadBoundedAsync(HttpContent content, int maximum, CancellationToken token)
    {
        if (content.Headers.ContentLength > maximum)
        {
            throw new InvalidDataException("Channel response is too large.");
        }
        await using var stream = await content.ReadAsStreamAsync(token).ConfigureAwait(false);
        using var output = new MemoryStream();
        var buffer = new byte[4096];
        while (true)
        {
            int read = await stream.ReadAsync(buffer.AsMemory(0, Math.Min(buffer.Length, maximum - (int)output.Length + 1)), token).ConfigureAwait(false);
            if (read == 0)
            {
                break;
            }
            if (output.Length + read > maximum)
            {
                throw new InvalidDataException("Channel response is too large.");
            }
            output.Write(buffer, 0, read);
        }
        return output.ToArray();
    }

    private static readonly Regex ChannelPath = new(@"\A/channel/([a-z0-9][a-z0-9._-]{0,31})\.json\z", RegexOptions.CultureInvariant);
    private static readonly Regex ReleaseId = new(@"\A[A-Za-z0-9][A-Za-z0-9._-]{0,127}\z", RegexOptions.CultureInvariant);
}
