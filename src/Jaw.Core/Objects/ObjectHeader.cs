using System.Formats.Cbor;
using System.Linq;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Objects;

/// <summary>
/// One signed step in a room's (or stream's) chain of headers.
/// The header's hash is the hash of its encoded bytes, signature included.
/// </summary>
public sealed partial record ObjectHeader
{
    public const string Domain = "jaw/object-header/v3";

    /// <summary>The most bytes an encoded header may take.</summary>
    public const int MaxEncodedLength = 2048;

    /// <summary>The most keys one header may carry.</summary>
    public const int MaxControls = 32;

    /// <summary>
    /// Compares key bytes lexicographically, element by element, so a shorter prefix sorts first;
    /// Order and the genesis pick both rely on this.
    /// </summary>
    private static readonly Comparer<byte[]> ByteComparer = Comparer<byte[]>.Create(
        (a, b) => a.AsSpan().SequenceCompareTo(b));

    /// <summary>The room this header belongs to; at sequence 0 it follows from <see cref="Origin"/> and <see cref="Signer"/>.</summary>
    public required SealedObjectId Room { get; init; }

    public required ulong Sequence { get; init; }

    /// <summary>The previous header's <see cref="Hash"/>: 32 bytes, or none at sequence 0.</summary>
    public required byte[] Previous { get; init; }

    /// <summary>The keys that can sign, ordered by tier then key bytes, no repeats.</summary>
    public required IReadOnlyList<ControlEntry> Controls { get; init; }

    /// <summary>The key that may write.</summary>
    public required PublicKey WriteKey { get; init; }

    /// <summary>One of <see cref="Controls"/>; at sequence 0, the first of them.</summary>
    public required PublicKey Signer { get; init; }

    /// <summary>
    /// At sequence 0 only: the 32 bytes that, with <see cref="Signer"/>, give <see cref="Room"/>;
    /// empty elsewhere.
    /// </summary>
    public byte[] Origin { get; init; } = [];

    /// <summary>Signs <see cref="Domain"/> and everything above.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>What the next header's <see cref="Previous"/> must equal.</summary>
    public byte[] Hash => SHA256.HashData(Encode());

    /// <summary>The tier a key signs at, where it's in <see cref="Controls"/>.</summary>
    public uint? TierOf(PublicKey key)
    {
        foreach (ControlEntry entry in Controls)
            if (entry.Key == key)
                return entry.Tier;
        return null;
    }

    /// <summary>A stream's first header: one control, its creator; the given write key and origin; sequence 0.</summary>
    public static ObjectHeader First(SealedObjectId room, SigningKeyPair control, uint tier, PublicKey write, byte[] origin)
    {
        ArgumentNullException.ThrowIfNull(control);
        ArgumentNullException.ThrowIfNull(origin);
        return Sign(new ObjectHeader
        {
            Room = room,
            Sequence = 0,
            Previous = [],
            Controls = [new ControlEntry(tier, control.PublicKey)],
            WriteKey = write,
            Signer = control.PublicKey,
            Origin = origin,
        }, control);
    }

    /// <summary>The next header: one more than this, <see cref="Previous"/> its hash, the signer's control state still in charge.</summary>
    public ObjectHeader Next(SigningKeyPair signer, PublicKey newWrite, IEnumerable<ControlEntry> controls)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(controls);

        ObjectHeader next = Sign(new ObjectHeader
        {
            Room = Room,
            Sequence = Sequence + 1,
            Previous = Hash,
            Controls = Order(controls),
            WriteKey = newWrite,
            Signer = signer.PublicKey,
        }, signer);

        // The draft is checked against this header after signing, so a caller can't produce a
        // child that Advance would later drop.
        return next.Follows(this) ? next :
            throw new ArgumentException("That signer can't make that header.", nameof(signer));
    }

    /// <summary>Controls in the canonical order: tier, then key bytes.</summary>
    public static List<ControlEntry> Order(IEnumerable<ControlEntry> controls) =>
        [.. controls.OrderBy(c => c.Tier).ThenBy(c => c.Key.Bytes.ToArray(), ByteComparer)];

    /// <summary>
    /// Whether the signature holds and the header keeps its own rules: signing keys sorted, unique and
    /// at most <see cref="MaxControls"/>; past sequence 0 a 32-byte <see cref="Previous"/> and no origin;
    /// at sequence 0 no previous, the first control as signer, and a 32-byte origin that gives this room's id.
    /// Internal consistency only; linkage to a parent is <see cref="Follows"/>'s business.
    /// </summary>
    public bool VerifySignature()
    {
        if (Controls.Count == 0 || Controls.Count > MaxControls)
            return false;

        // A repeated key or an out-of-order list would give one control state more than one
        // encoding and hash, so both are refused.
        if (Controls.Select(c => c.Key).Distinct().Count() != Controls.Count ||
            !Controls.SequenceEqual(Order(Controls)))
            return false;

        // At sequence 0 the room id must come from the origin and the first control, which ties a
        // room to its creator's key.
        if (Sequence != 0 ?
            Previous.Length != 32 || Origin.Length != 0 :
            Previous.Length != 0 || Signer != Controls[0].Key || Origin.Length != 32 ||
            SealedObjectId.FromOrigin(Origin, Signer) != Room)
            return false;

        return SigningKeyPair.Verify(Signer, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);
    }

    /// <summary>Whether this is a valid child of <paramref name="parent"/>: one step on, the signer a parent control key, every parent control below the signer's tier unchanged.</summary>
    public bool Follows(ObjectHeader parent)
    {
        ArgumentNullException.ThrowIfNull(parent);

        // The cheap linkage checks run before VerifySignature, and the parent's hash is computed
        // only after the signature holds.
        if (Room != parent.Room || Sequence != parent.Sequence + 1 ||
            parent.TierOf(Signer) is not uint tier ||
            !VerifySignature())
            return false;

        return Previous.AsSpan().SequenceEqual(parent.Hash) &&
            Controls.Where(c => c.Tier < tier).SequenceEqual(parent.Controls.Where(c => c.Tier < tier));
    }

    /// <summary>
    /// Whether this header beats a rival at <paramref name="parent"/>'s fork:
    /// the stronger (lower) signer tier wins; the lower hash breaks a tie.
    /// </summary>
    public bool Beats(ObjectHeader rival, ObjectHeader parent)
    {
        ArgumentNullException.ThrowIfNull(rival);
        ArgumentNullException.ThrowIfNull(parent);

        // A signer missing from the parent ranks as uint.MaxValue, the weakest possible tier.
        uint tier = parent.TierOf(Signer) ?? uint.MaxValue;
        uint rivalTier = parent.TierOf(rival.Signer) ?? uint.MaxValue;
        // Equal tiers fall back to the lower hash, so two nodes given the same headers pick the
        // same winner.
        return tier == rivalTier ?
            Hash.AsSpan().SequenceCompareTo(rival.Hash) < 0 :
            tier < rivalTier;
    }

    /// <summary>
    /// The best head among <paramref name="known"/> (and <paramref name="current"/>). <c>null</c> when there is
    /// no current header and no valid sequence-0 header to start from.
    /// Forks resolve per fork: the stronger signer tier leads, with the lower hash breaking ties.
    /// </summary>
    public static ObjectHeader? Advance(ObjectHeader? current, IReadOnlyCollection<ObjectHeader> known)
    {
        ArgumentNullException.ThrowIfNull(known);

        Dictionary<string, ObjectHeader> named = new(StringComparer.Ordinal);
        // Keying by hash drops exact duplicates, and current is added only if known lacks it.
        foreach (ObjectHeader header in known.Append(current).OfType<ObjectHeader>())
            named.TryAdd(Convert.ToHexString(header.Hash), header);

        // With no current head, the valid genesis with the lowest hash is the starting point.
        current ??= named.Values
            .Where(h => h.Sequence == 0 && h.VerifySignature())
            .OrderBy(h => h.Hash, ByteComparer)
            .FirstOrDefault();
        if (current is null)
            return null;

        Dictionary<ObjectHeader, List<ObjectHeader>> children = new(ReferenceEqualityComparer.Instance);
        // Children are kept only when their parent is known and Follows holds, so an invalid
        // header and everything built on it never join the tree.
        foreach (ObjectHeader h in named.Values.Where(h => h.Sequence != 0))
            if (named.TryGetValue(Convert.ToHexString(h.Previous), out ObjectHeader? parent) && h.Follows(parent))
                (children.TryGetValue(parent, out List<ObjectHeader>? siblings) ?
                    siblings : children[parent] = []).Add(h);

        ObjectHeader node = current;
        // The walk climbs as far as valid links reach, so a fork above current can still replace
        // it.
        while (node.Sequence > 0 && named.TryGetValue(Convert.ToHexString(node.Previous), out ObjectHeader? above) && node.Follows(above))
            node = above;

        // A chain with no valid children returns its own top node.
        return Best(node, children).Item2;
    }

    /// <summary>The winner downwards from <paramref name="node"/>: its tier among its named children, then the best valid child's all the way down.</summary>
    private static (uint Tier, ObjectHeader Header) Best(ObjectHeader node, Dictionary<ObjectHeader, List<ObjectHeader>> children)
    {
        // A leaf reports uint.MaxValue so it never outranks a real signer tier.
        if (!children.TryGetValue(node, out List<ObjectHeader>? nodeChildren))
            return (uint.MaxValue, node);

        (uint Tier, ObjectHeader Child, ObjectHeader Header)? winner = null;
        foreach (ObjectHeader child in nodeChildren)
        {
            (uint below, ObjectHeader end) = Best(child, children);
            // A branch ranks by the strongest tier anywhere along its path. Example: a tier-2
            // child whose own child was signed at tier 0 ranks 0 and beats a tier-1 sibling.
            uint tier = Math.Min(node.TierOf(child.Signer) ?? uint.MaxValue, below);
            if (winner is not (uint best, ObjectHeader bestChild, _) ||
                tier < best || tier == best && child.Beats(bestChild, node))
                winner = (tier, child, end);
        }
        return (winner!.Value.Tier, winner.Value.Header);
    }

    /// <summary>The canonical encoding: the payload, then the envelope. The hash is of exactly these bytes.</summary>
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>
    /// The inverse of <see cref="Encode"/>: shape and sizes only; the header's own rules and
    /// signature are <see cref="VerifySignature"/>'s.
    /// </summary>
    public static ObjectHeader Decode(ReadOnlyMemory<byte> data)
    {
        if (data.Length > MaxEncodedLength) throw new FormatException("Object header too large.");
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            CborReader reader = RecordEncoding.NewReader(payload);
            if (RecordEncoding.ReadArrayLength(reader) != 7) throw new FormatException("Not an object header.");
            var room = new SealedObjectId(reader.ReadByteString());
            var sequence = reader.ReadUInt64();
            var previous = reader.ReadByteString();
            var count = RecordEncoding.ReadArrayLength(reader);
            // The count is checked before the list is sized, so a forged length allocates nothing.
            if (count > MaxControls) throw new FormatException("Too many controls.");
            var controls = new List<ControlEntry>(count);
            for (var i = 0; i < count; i++)
            {
                // Each control is exactly [tier, key].
                reader.ReadStartArray();
                controls.Add(new ControlEntry(reader.ReadUInt32(), new PublicKey(reader.ReadByteString())));
                reader.ReadEndArray();
            }
            reader.ReadEndArray();
            var header = new ObjectHeader
            {
                Room = room,
                Sequence = sequence,
                Previous = previous,
                Controls = controls,
                WriteKey = new PublicKey(reader.ReadByteString()),
                Signer = new PublicKey(reader.ReadByteString()),
                Origin = reader.ReadByteString(),
                Signature = signature,
            };
            reader.ReadEndArray();
            return header;
        }
        catch (Exception e) when (e is CborContentException or OverflowException
                                        or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed object header.", e);
        }
    }

    /// <summary>
    /// The signature covers only the payload, while Hash covers payload and signature, so
    /// re-signing the same draft changes the hash.
    /// </summary>
    private static ObjectHeader Sign(ObjectHeader draft, SigningKeyPair signer) => draft with
    {
        Signature = signer.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())),
    };

    private byte[] EncodePayload()
    {
        CborWriter writer = RecordEncoding.NewWriter();
        // Seven fields, in this fixed order; changing the order or the count changes every
        // signature and hash.
        writer.WriteStartArray(7);
        writer.WriteByteString(Room.Bytes);
        writer.WriteUInt64(Sequence);
        writer.WriteByteString(Previous);
        writer.WriteStartArray(Controls.Count);
        foreach (ControlEntry entry in Controls)
        {
            writer.WriteStartArray(2);
            writer.WriteUInt32(entry.Tier);
            writer.WriteByteString(entry.Key.Bytes);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteByteString(WriteKey.Bytes);
        writer.WriteByteString(Signer.Bytes);
        writer.WriteByteString(Origin);
        writer.WriteEndArray();

        return writer.Encode();
    }
}
