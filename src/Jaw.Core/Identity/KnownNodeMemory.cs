/*
 * Remembers, for each address string, the NodeId last recorded there, stamped with a counter so
 * the oldest-written entries can be dropped. Remember and Import stamp each write with the next
 * counter value while holding the lock on the dictionary, then call Evict to trim back to
 * capacity. Get does not refresh a stamp, so eviction follows write order only. Export writes the
 * entries oldest first as canonical CBOR; Import reads that same shape, checks all of it before
 * changing anything, then merges it in.
 */
using System.Formats.Cbor;

using CborException =
    System.Formats.Cbor.CborContentException;

using Jaw.Core.Crypto;

namespace Jaw.Core.Identity;

/// <summary>
/// Which NodeId answered on which address (CORE.md §14.4). Trust-on-first-use:
/// a different node on an address already known is reported as a change.
/// </summary>
public sealed class KnownNodeMemory
{
    /// <summary>Domain tag (CORE.md §16.1).</summary>
    public const string Domain = "jaw/known-nodes/v1";

    /// <summary>LRU bound (CORE.md §14.4: ~500).</summary>
    public const int MaxAddresses = 500;

    /// <summary>Guards import; one endpoint's address key.</summary>
    public const int MaxAddressLength = 300;

    /// <summary>
    /// Capacity, at least 1, and also the largest entry count Import will accept.
    /// </summary>
    private readonly int _max;
    /// <summary>
    /// Grows by one per write and only under the lock, so a larger stamp always means a more recent
    /// write.
    /// </summary>
    private long _clock;
    /// <summary>
    /// Ordinal keys: callers get matching keys only when they build addresses the same way, as
    /// AddressOf does.
    /// </summary>
    private readonly Dictionary<string, (NodeId node, long order)> _entries =
        new(StringComparer.Ordinal);

    public KnownNodeMemory(int maxAddresses = MaxAddresses)
    {
        ArgumentOutOfRangeException.ThrowIfLessThan(maxAddresses, 1);
        _max = maxAddresses;
    }

    public int Count { get { lock (_entries) return _entries.Count; } }

    /// <summary>Scheme, host, port (CORE.md §14.4).</summary>
    public static string AddressOf(Uri endpoint)
    {
        ArgumentNullException.ThrowIfNull(endpoint);
        return $"{endpoint.Scheme}://{endpoint.IdnHost}:{endpoint.Port}"
            .ToLowerInvariant();
    }

    /// <summary>The remembered node, or null.</summary>
    public NodeId? Get(string address)
    {
        ArgumentNullException.ThrowIfNull(address);
        lock (_entries)
            return _entries.TryGetValue(address, out var e)
                ? e.node : null;
    }

    /// <summary>Records a witness; true when it is new or changed.</summary>
    public bool Remember(string address, NodeId node)
    {
        ArgumentNullException.ThrowIfNull(address);
        ArgumentNullException.ThrowIfNull(node);
        // An over-long address is neither stored nor reported as a change.
        if (address.Length > MaxAddressLength)
            return false; // §10 guard
        lock (_entries)
        {
            // Writing the same node again returns false but still refreshes its stamp.
            var changed = !_entries.TryGetValue(address, out var old)
                || old.node != node;
            _entries[address] = (node, ++_clock);
            // The entry just written has the highest stamp, so it is never the one evicted.
            Evict();
            return changed;
        }
    }

    /// <summary>Forgets everything.</summary>
    public void Clear() { lock (_entries) _entries.Clear(); }

    /// <summary>Canonical bytes for an encrypted backup.</summary>
    public byte[] Export()
    {
        List<KeyValuePair<string, (NodeId node, long order)>> snapshot;
        // The snapshot is taken under the lock so the encoding can run outside it; stamps are not
        // written, and the array order alone carries recency.
        lock (_entries)
            snapshot = _entries.OrderBy(e => e.Value.order).ToList();
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(2);
        w.WriteTextString(Domain);
        w.WriteStartArray(snapshot.Count);
        foreach (var (address, (node, _)) in snapshot)
        {
            w.WriteStartArray(2);
            w.WriteTextString(address);
            w.WriteByteString(node.Key.Bytes);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>
    /// Merges an export, §10.2-bounded. Imported entries replace those
    /// for the same address. Throws FormatException on bad data.
    /// </summary>
    public void Import(byte[] data)
    {
        ArgumentNullException.ThrowIfNull(data);
        // Entries are buffered so that a failure partway through leaves the memory unchanged.
        var entries = new List<(string address, NodeId node)>();
        try
        {
            var r = new CborReader(data, CborConformanceMode.Canonical);
            r.ReadStartArray();
            if (r.ReadTextString() != Domain)
                throw new FormatException("Not a known-node memory.");
            var count = r.ReadStartArray()
                ?? throw new FormatException(
                    "Indefinite arrays are not allowed.");
            // Checked before the loop, which bounds the work done on hostile input.
            if (count > _max)
                throw new FormatException("Too many entries.");
            for (var i = 0; i < count; i++)
            {
                r.ReadStartArray();
                var address = r.ReadTextString();
                var node = new NodeId(new PublicKey(r.ReadByteString()));
                r.ReadEndArray();
                // Over-long addresses are skipped silently, matching Remember's guard.
                if (address.Length <= MaxAddressLength)
                    entries.Add((address, node));
            }
            r.ReadEndArray();
            r.ReadEndArray();
        }
        catch (Exception exception) when (exception is
            CborException or OverflowException or
            InvalidOperationException or ArgumentException)
        { throw new FormatException("Malformed known-node memory.", exception); }
        // Imported entries are stamped in file order, newer than every existing one; since their
        // count is at most _max, eviction removes only older entries.
        lock (_entries)
        {
            foreach (var (address, node) in entries)
                _entries[address] = (node, ++_clock);
            Evict();
        }
    }

    /// <summary>
    /// Callers must hold the lock; each removal scans every entry.
    /// </summary>
    private void Evict()
    {
        while (_entries.Count > _max)
            _entries.Remove(_entries.MinBy(e => e.Value.order).Key);
    }
}
