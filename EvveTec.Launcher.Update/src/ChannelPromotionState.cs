/*
 * Keeps a per-channel promotion mark (number plus release id) in a JSON receipt under the install
 * root and uses it to refuse downgrades. Read parses the receipt's channelPromotions strictly and
 * throws on any malformed entry. Validate checks a manifest against those marks and returns them
 * with the manifest's channel updated. CommitReceiptAsync holds a lock file while it validates and
 * rewrites the whole receipt through a temp file.
 */
using System.Buffers;
using System.Runtime.InteropServices;
using System.Text.Json;
using EvveTec.Launcher.Contracts;
using EvveTec.Launcher.Core;

namespace EvveTec.Launcher.Update;

/// <summary>
/// Fail-closed anti-downgrade state stored atomically with committed installations.
/// Versions are useful local evidence, but the monotonic promotion number is the signed authority.
/// </summary>
public static class ChannelPromotionState
{
    public sealed record Mark(long Promotion, string ReleaseId);

    /// <summary>
    /// Read and CommitReceiptAsync both resolve this path, so the read that is validated under the
    /// lock and the later write hit the same receipt.
    /// </summary>
    private static string ReceiptPath(string root) => SafePath.ResolveInside(root, ".l2ai-launcher/installed.json");

    public static Dictionary<string, Mark> Read(string root)
    {
        var path = ReceiptPath(root); var marks = new Dictionary<string, Mark>(StringComparer.Ordinal);
        // A missing receipt means no marks, so any valid signed promotion is accepted on a first
        // install.
        if (!File.Exists(path)) return marks;
        using JsonDocument document = JsonDocument.Parse(File.ReadAllBytes(path));
        if (document.RootElement.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid installation receipt.");
        // An absent channelPromotions property is treated as no marks, but a value of the wrong
        // type throws.
        if (!document.RootElement.TryGetProperty("channelPromotions", out JsonElement promotions)) return marks;
        if (promotions.ValueKind != JsonValueKind.Object) throw new InvalidDataException("Invalid channel promotion state.");
        foreach (JsonProperty channel in promotions.EnumerateObject())
        {
            // Each entry needs an object with an integer promotion of at least 1 and a non-blank
            // string releaseId. A repeated channel name fails TryAdd and throws instead of
            // silently keeping one copy.
            if (channel.Value.ValueKind != JsonValueKind.Object ||
                !channel.Value.TryGetProperty("promotion", out JsonElement promotion) ||
                !promotion.TryGetInt64(out long number) || number < 1 ||
                !channel.Value.TryGetProperty("releaseId", out JsonElement id) ||
                id.ValueKind != JsonValueKind.String || string.IsNullOrWhiteSpace(id.GetString()) ||
                !marks.TryAdd(channel.Name, new Mark(number, id.GetString()!)))
            {
                throw new InvalidDataException("Invalid channel promotion state.");
            }
        }
        return marks;
    }

    public static Dictionary<string, Mark> Validate(string root, UpdateManifest manifest)
    {
        Dictionary<string, Mark> receipt = Read(root); bool signed = manifest.ChannelPromotion.HasValue;
        // An unsigned manifest passes only while no channel has a mark, so once any signed
        // promotion is recorded, unsigned updates are refused.
        if (!signed) { if (receipt.Count > 0) throw new InvalidDataException("A signed channel is required for this installation."); return receipt; }
        long promotion = manifest.ChannelPromotion!.Value; if (promotion < 1 || string.IsNullOrWhiteSpace(manifest.Channel)) throw new InvalidDataException("Invalid channel promotion.");
        // Equal promotions must name the same release; otherwise update rollback/replay is ambiguous.
        if (receipt.TryGetValue(manifest.Channel, out Mark? existing) && (promotion < existing.Promotion || (promotion == existing.Promotion && !string.Equals(manifest.ReleaseId, existing.ReleaseId, StringComparison.Ordinal))))
            throw new InvalidDataException("Older or conflicting channel promotion rejected.");
        // This only changes the returned map, and marks for other channels are kept.
        // CommitReceiptAsync persists it.
        receipt[manifest.Channel] = new Mark(promotion, manifest.ReleaseId);
        return receipt;
    }

    public static async Task CommitReceiptAsync(string root, UpdateManifest manifest, IEnumerable<string> files, CancellationToken token = default)
    {
        string path = ReceiptPath(root); Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // A separate held lock serializes readers before we validate anti-downgrade state. Reading and committing install
        // state while another same-root process were installing could otherwise overwrite a newer marker with this manifest.
        string receiptLock = SafePath.ResolveInside(root, ".l2ai-launcher/receipt.lock");
        // The stream stays open until the method returns, covering validation, the write and the
        // move.
        using var guard = new FileStream(receiptLock, FileMode.OpenOrCreate, FileAccess.ReadWrite, FileShare.None);
        Dictionary<string, Mark> receipt = Validate(root, manifest);
        // The entire receipt is rewritten, including every channel's mark, not just the manifest's
        // channel.
        var value = new
        {
            schema = 1, releaseId = manifest.ReleaseId, channel = manifest.Channel,
            committedAt = DateTimeOffset.UtcNow, files = files.ToArray(),
            channelPromotions = receipt.ToDictionary(x => x.Key, x => new { promotion = x.Value.Promotion, releaseId = x.Value.ReleaseId }, StringComparer.Ordinal)
        };
        // The temp file sits beside the receipt and is moved over it, so a partial write never
        // lands at the receipt path.
        string tmp = path + "." + Guid.NewGuid().ToString("N") + ".tmp";
        try
        {
            byte[] bytes = System.Text.Encoding.UTF8.GetBytes(JsonSerializer.Serialize(value, new JsonSerializerOptions { WriteIndented = true }));
            // CreateNew throws if the temp name already exists rather than reusing the file.
            await using (var stream = new FileStream(tmp, FileMode.CreateNew, FileAccess.Write, FileShare.None, 4096, FileOptions.WriteThrough | FileOptions.Asynchronous))
            {
                // Flush the temp file itself, not a different sink: this receipt anchors anti-downgrade state.
                await stream.WriteAsync(bytes, token).ConfigureAwait(false); await stream.FlushAsync(token).ConfigureAwait(false); stream.Flush(true);
            }
            // Overwrite is enabled because a previous receipt normally exists here.
            File.Move(tmp, path, true);
        }
        finally { try { if (File.Exists(tmp)) File.Delete(tmp); } catch (Exception exception) when (exception is IOException or UnauthorizedAccessException) { } }
    }
}
