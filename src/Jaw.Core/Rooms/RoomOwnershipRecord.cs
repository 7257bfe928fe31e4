using System.Buffers.Binary;
using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>
/// A room's co-ownership ledger entry. The founder's <see cref="Creator"/>
/// key is bound to the room id at create, so it is the ledger's permanent root.
/// </summary>
public sealed record RoomOwnershipRecord
{
    public const string Domain = "jaw/room-owner/v1";

    /// <summary>Hard cap on the length of an ownership chain.</summary>
    public const int MaxOwners = 32;

    /// <summary>Byte cap for the encoded record.</summary>
    public const int MaxEncodedLength = 2048;

    public required SealedObjectId Room { get; init; }
    public required UserId Creator { get; init; }
    public required byte[] Nonce { get; init; }
    public required OwnershipChange Change { get; init; }
    public required UserId Author { get; init; }
    public required UserId Target { get; init; }
    /// <summary>
    /// The author's prior ownership-record id (32 bytes), or empty where the change carries none.
    /// </summary>
    public byte[] Ref { get; init; } = [];
    /// <summary>
    /// Ownership-record ids of grants the author re-emits alongside this record.
    /// Each entry is 32 bytes (a <see cref="RoomOwnershipRecord"/> id); up to
    /// <see cref="MaxKept"/> entries.
    /// </summary>
    public IReadOnlyList<byte[]> Keep { get; init; } = [];
    /// <summary>Maximum entries in <see cref="Keep"/>.</summary>
    public const int MaxKept = 64;
    public required long At { get; init; }
    /// <summary>The author's signature over the payload; empty until signed.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>The id of this ownership record: SHA-256 of its encoded form.</summary>
    public byte[] Id => SHA256.HashData(Encode());

    public static RoomOwnershipRecord Sign(RoomOwnershipRecord draft, SigningKeyPair masterKey)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(masterKey);
        // Shape is checked before signing so a malformed draft never gets a valid signature;
        // Verify repeats the same check on the receiving side.
        if (draft.Author.Key != masterKey.PublicKey || !draft.IsWellFormed)
        {
            throw new ArgumentException(
                "Bad ownership record (it must be signed with the author's master key).", nameof(draft));
        }
        return draft with
        {
            Signature = masterKey.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())),
        };
    }

    /// <summary>
    /// Shape, room binding and signature must all hold; a record whose Room was not derived from
    /// Creator and Nonce fails even when correctly signed.
    /// </summary>
    public bool Verify() =>
        IsWellFormed
        && SealedObjectId.Derive(Creator, Nonce) == Room
        && SigningKeyPair.Verify(Author.Key, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>
    /// Only the shape is checked here, not the signature or room binding; a record can be well
    /// formed yet unsigned.
    /// </summary>
    public bool IsWellFormed =>
        Nonce.Length == 48
        && Enum.IsDefined(Change)
        && (Change is OwnershipChange.Enact or OwnershipChange.Cancel or OwnershipChange.Snapshot
            ? Ref.Length == 32
            : (Change == OwnershipChange.Grant)
                ? (Ref.Length is 0 or 32) // 0 = genesis; 32 = continuation
                : Ref.Length == 0)
        && Keep.Count <= MaxKept
        && Keep.All(k => k.Length == 32)
        // Grant and Remove name an owner other than the author; StepDown names the author
        // themselves; any other change ignores the target.
        && Change switch
        {
            OwnershipChange.Grant or OwnershipChange.Remove => Target != Author,
            OwnershipChange.StepDown => Target == Author,
            _ => true,
        };

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static RoomOwnershipRecord Decode(ReadOnlyMemory<byte> data)
    {
        // Checked before any parsing so oversized input is rejected without reading it.
        if (data.Length > MaxEncodedLength)
        {
            throw new FormatException("Ownership record too large.");
        }
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            // Field order must match EncodePayload exactly, since both sides read positionally and
            // the signature covers this layout.
            reader.ReadStartArray();
            var room = new SealedObjectId(reader.ReadByteString());
            var creator = new UserId(new PublicKey(reader.ReadByteString()));
            var nonce = reader.ReadByteString();
            // An undefined value can be cast here; Decode does not check shape, and IsWellFormed
            // rejects it through Enum.IsDefined.
            var change = (OwnershipChange)reader.ReadUInt32();
            var author = new UserId(new PublicKey(reader.ReadByteString()));
            var target = new UserId(new PublicKey(reader.ReadByteString()));
            var @ref = reader.ReadByteString();
            var keepCount = RecordEncoding.ReadArrayLength(reader);
            // Rejected before allocation, so a forged count cannot force a large array.
            if (keepCount > MaxKept)
            {
                throw new FormatException("Too many kept grants.");
            }
            var keep = new byte[keepCount][];
            for (var i = 0; i < keepCount; i++)
            {
                keep[i] = reader.ReadByteString();
            }
            reader.ReadEndArray();
            var at = reader.ReadInt64();
            reader.ReadEndArray();
            return new RoomOwnershipRecord
            {
                Room = room, Creator = creator, Nonce = nonce, Change = change,
                Author = author, Target = target, Ref = @ref, Keep = keep, At = at,
                Signature = signature,
            };
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed ownership record.", e);
        }
    }

    /// <summary>
    /// Given an ownership-record chain for a room, returns whether <paramref name="owner"/>
    /// is the target at its end. Every record must be a verified grant for
    /// <paramref name="room"/>; the first is authored by the room creator and each later
    /// one by the previous record's target. Empty chains and chains longer than
    /// <see cref="MaxOwners"/> prove nothing.
    /// </summary>
    public static bool IsProofOfOwnership(
        SealedObjectId room,
        UserId owner,
        IReadOnlyList<RoomOwnershipRecord> chain)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(chain);
        var size = chain.Count;
        // An empty chain proves nothing, and the cap bounds the Verify calls per proof at
        // MaxOwners.
        if (size > MaxOwners || size == 0)
        {
            return false;
        }
        // The walk starts from the first record's own Creator, and each record's Room must equal
        // room; Verify then ties Room to Creator and Nonce, so a chain rooted at a foreign creator
        // fails.
        var expected = chain[0].Creator;
        foreach (var record in chain)
        {
            if (record.Change != OwnershipChange.Grant
                || record.Room != room
                || record.Author != expected
                || !record.Verify())
            {
                return false;
            }
            // Each grant's target becomes the only author accepted for the next record, so
            // ownership passes hand to hand from the creator.
            expected = record.Target;
        }
        return expected == owner;
    }

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // Nine fields: Room, Creator, Nonce, Change, Author, Target, Ref, the Keep array and At.
        // Changing the count or order alters every record id and breaks existing signatures.
        writer.WriteStartArray(9);
        writer.WriteByteString(Room.Bytes);
        writer.WriteByteString(Creator.Key.Bytes);
        writer.WriteByteString(Nonce);
        writer.WriteUInt32((uint)Change);
        writer.WriteByteString(Author.Key.Bytes);
        writer.WriteByteString(Target.Key.Bytes);
        writer.WriteByteString(Ref);
        writer.WriteStartArray(Keep.Count);
        foreach (var k in Keep)
        {
            writer.WriteByteString(k);
        }
        writer.WriteEndArray();
        writer.WriteInt64(At);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
