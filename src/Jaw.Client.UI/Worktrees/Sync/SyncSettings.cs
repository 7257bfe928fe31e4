using System.Formats.Cbor;

namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>Per-worktree sync configuration.</summary>
/// <param name="Folder">The folder under the worktree root; empty for the whole worktree.</param>
/// <param name="Downloads">How much content downloads — a download policy, not a mirror of the folder's files.</param>
/// <param name="AlwaysKeep">Entry ids whose content downloads regardless of <paramref name="Downloads"/>.</param>
public sealed record SyncSettings(string Folder, SyncDownloads Downloads, IReadOnlySet<string> AlwaysKeep)
{
    /// <summary>Whether an entry's content should be pulled at all.</summary>
    public bool ShouldDownload(RemoteEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // A kept id wins over the policy, so under a text-only policy a kept binary entry still
        // downloads.
        return AlwaysKeep.Contains(entry.Id)
            || Downloads == SyncDownloads.Everything
            || (Downloads == SyncDownloads.TextOnly && entry.IsText);
    }

    // '[folder, downloadsInt, [alwaysKeepIds…]]' — ordinal keep-list order keeps the encoding deterministic.
    public byte[] Encode()
    {
        // Canonical mode, together with the ordinal sort below, gives the same bytes for the same
        // settings whatever the set's own order.
        var cbor = new CborWriter(CborConformanceMode.Canonical);
        cbor.WriteStartArray(3);
        cbor.WriteTextString(Folder);
        cbor.WriteInt32((int)Downloads);

        cbor.WriteStartArray(AlwaysKeep.Count);
        foreach (var id in AlwaysKeep.Order(StringComparer.Ordinal))
            cbor.WriteTextString(id);
        cbor.WriteEndArray();

        cbor.WriteEndArray();
        return cbor.Encode();
    }

    /// <summary>Null for blobs that are corrupt or of an unknown shape.</summary>
    public static SyncSettings? Decode(byte[] data)
    {
        try
        {
            var cbor = new CborReader(data);
            cbor.ReadStartArray();
            var folder = cbor.ReadTextString();
            var downloads = (SyncDownloads)cbor.ReadInt32();

            var count = cbor.ReadStartArray() ?? 0;
            var keep = new HashSet<string>(StringComparer.Ordinal);
            // A declared count is read as is, so the loop is capped at 10,000 ids. Any ids past
            // the cap stay unread, and with them the closing marker of both arrays.
            for (var i = 0; i < Math.Min(count, 10_000); i++)
                keep.Add(cbor.ReadTextString());

            // An integer with no matching member rejects the whole blob rather than guessing a
            // policy.
            return Enum.IsDefined(downloads) ? new SyncSettings(folder, downloads, keep) : null;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or FormatException)
        {
            return null;
        }
    }
}
