using System.Formats.Cbor;

namespace Jaw.Client.UI.Worktrees.Sync;

/// <summary>
/// The engine's bookkeeping between cycles: what the worktree mirrored last time, keyed by entry id.
///
/// Serialized as '[[id, path, folder, token, hash|null, size, modifiedTicks, baseText|null,
/// downloaded, pendingDelete], …]' sorted by path, so a round trip is byte-identical.
/// </summary>
public sealed class SyncedItem
{
    /// <summary>Entry id.</summary>
    public required string Id { get; init; }
    /// <summary>Repo-relative, '/'-separated.</summary>
    public required string Path { get; set; }
    public bool IsFolder { get; init; }
    /// <summary>The store's Version handle for this entry.</summary>
    public string Token { get; set; } = "";
    /// <summary>Hash of the content, or null where none is known.</summary>
    public byte[]? Hash { get; set; }
    public long Size { get; set; }
    /// <summary>'<see cref="File.GetLastWriteTimeUtc"/>' ticks at the last sync, for the cheap skip.</summary>
    public long ModifiedTicks { get; set; }
    /// <summary>The text this worktree synced when it last wrote the store, or null where none exists.</summary>
    public string? BaseText { get; set; }
    /// <summary>True once this worktree holds the content.</summary>
    public bool Downloaded { get; set; }
    /// <summary>True once a delete has been pushed and is awaiting confirmation by the store.</summary>
    public bool PendingDelete { get; set; }
}

/// <summary>
/// The cbor codec for the engine's sync state.
/// </summary>
public sealed class SyncState
{
    public Dictionary<string, SyncedItem> Items { get; } = new(StringComparer.Ordinal);

    public byte[] Encode()
    {
        var cbor = new CborWriter(CborConformanceMode.Lax);
        cbor.WriteStartArray(Items.Count);
        // Sorting by path gives a stable order for equal contents. Items whose paths tie keep the
        // dictionary's order.
        foreach (var item in Items.Values.OrderBy(i => i.Path, StringComparer.Ordinal))
        {
            cbor.WriteStartArray(10);
            cbor.WriteTextString(item.Id);
            cbor.WriteTextString(item.Path);
            cbor.WriteBoolean(item.IsFolder);
            cbor.WriteTextString(item.Token);
            // Null is written in place of the hash rather than dropping the field, so each item
            // always holds exactly ten fields.
            if (item.Hash is { } hash) cbor.WriteByteString(hash); else cbor.WriteNull();
            cbor.WriteInt64(item.Size);
            cbor.WriteInt64(item.ModifiedTicks);
            if (item.BaseText is { } baseText) cbor.WriteTextString(baseText); else cbor.WriteNull();
            cbor.WriteBoolean(item.Downloaded);
            cbor.WriteBoolean(item.PendingDelete);
            cbor.WriteEndArray();
        }
        cbor.WriteEndArray();
        return cbor.Encode();
    }

    public static SyncState Decode(byte[]? data)
    {
        var state = new SyncState();
        // A missing blob means nothing has been synced yet, which is the same as an empty state.
        if (data is null) return state;

        try
        {
            var cbor = new CborReader(data);
            var count = cbor.ReadStartArray() ?? 0;
            // The cap bounds the work a forged item count can ask for. Items past 10,000 are left
            // unread, and the ids seen so far are kept.
            for (var i = 0; i < Math.Min(count, 10_000); i++)
            {
                cbor.ReadStartArray();
                var item = new SyncedItem
                {
                    Id = cbor.ReadTextString(),
                    Path = cbor.ReadTextString(),
                    IsFolder = cbor.ReadBoolean(),
                    Token = cbor.ReadTextString(),
                    Hash = cbor.PeekState() == CborReaderState.Null ? ReadNull<byte[]>(cbor) : cbor.ReadByteString(),
                    Size = cbor.ReadInt64(),
                    ModifiedTicks = cbor.ReadInt64(),
                    BaseText = cbor.PeekState() == CborReaderState.Null ? ReadNull<string>(cbor) : cbor.ReadTextString(),
                    Downloaded = cbor.ReadBoolean(),
                    PendingDelete = cbor.ReadBoolean(),
                };
                cbor.ReadEndArray();
                // An entry whose path fails the check is dropped silently and the rest of the
                // state still loads.
                if (LocalNames.IsSafeRelativePath(item.Path))
                    state.Items[item.Id] = item;
            }
            return state;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or FormatException)
        {
            // Any corrupt blob yields an empty state, never a partial one, so the next cycle
            // treats every entry as unsynced.
            return new SyncState();
        }
    }

    /// <summary>
    /// This helper consumes the null marker so that the item initializer can still take a value
    /// from it.
    /// </summary>
    private static T? ReadNull<T>(CborReader r) where T : class
    {
        r.ReadNull();
        return null;
    }
}
