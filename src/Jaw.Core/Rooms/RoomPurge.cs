/*
 * Builds, signs, checks and serializes a request to remove up to 256 items from a room, made by
 * its creator or by a separate owner who carries ownership proof. The signed bytes are a CBOR
 * array of 6 fields without an owner and 8 with one, paired with a domain string that also depends
 * on whether an owner is present. Sign and Verify both sign over the same EncodePayload output,
 * and Decode reads the fields back in the same order.
 */
using System.Formats.Cbor;
using System.Linq;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>
/// Signed request, by the room's creator or a proven owner, to remove room items. The signature proves provenance.
/// </summary>
public sealed record RoomPurge
{
    /// <summary>
    /// Because DomainOf chooses this or OwnerDomain by whether Owner is set, a signature made for
    /// one form cannot verify as the other.
    /// </summary>
    public const string Domain = "jaw/room-purge/v1";
    public const string OwnerDomain = "jaw/room-purge/v2";
    public const int MaxItems = 256;
    public required SealedObjectId Room { get; init; }
    public required UserId Creator { get; init; }
    public required byte[] Nonce { get; init; }
    public UserId? Owner { get; init; }
    public IReadOnlyList<RoomOwnershipRecord> Proof { get; init; } = Array.Empty<RoomOwnershipRecord>();
    public required PublicKey Device { get; init; }
    public required IReadOnlyList<byte[]> Items { get; init; }
    public required long IssuedAt { get; init; }
    public byte[] Signature { get; init; } = Array.Empty<byte>();

    public static RoomPurge Sign(RoomPurge draft, SigningKeyPair device)
    {
        ArgumentNullException.ThrowIfNull(draft); ArgumentNullException.ThrowIfNull(device);
        // A draft whose Device differs from the signing key would yield a signature that Verify
        // rejects, so it is refused here.
        if (draft.Device != device.PublicKey || !draft.IsWellFormed) throw new ArgumentException("Bad purge request.", nameof(draft));
        return draft with { Signature = device.Sign(RecordEncoding.SigningInput(DomainOf(draft), draft.EncodePayload())) };
    }

    /// <summary>
    /// The room id must derive from Creator and Nonce, so a request cannot name a creator who did
    /// not make the room; ownership proof is checked only when Owner is set.
    /// </summary>
    public bool Verify() => IsWellFormed && SealedObjectId.Derive(Creator, Nonce) == Room &&
        (Owner is null || RoomOwnershipRecord.IsProofOfOwnership(Room, Owner, Proof)) &&
        SigningKeyPair.Verify(Device, RecordEncoding.SigningInput(DomainOf(this), EncodePayload()), Signature);

    /// <summary>
    /// Example: an owner request with 3 items of 32 bytes, a 48-byte nonce and 2 proof records
    /// passes; the same request with Owner equal to Creator fails.
    /// </summary>
    public bool IsWellFormed => Nonce.Length == 48 && Items.Count is > 0 and <= MaxItems && Items.All(static i => i.Length == 32) &&
        (Owner is null ? Proof.Count == 0 : Proof.Count is > 0 and <= 32 && Owner != Creator);

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);
    public UserId Requester => Owner ?? Creator;
    private static string DomainOf(RoomPurge p) => p.Owner is null ? Domain : OwnerDomain;

    public static RoomPurge Decode(ReadOnlyMemory<byte> data)
    {
        // Reader and constructor errors of the listed kinds are rethrown as FormatException so
        // callers handle one error type.
        try
        {
            var (payload, sig) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            var fieldCount = reader.ReadStartArray();
            // A field count of 8 marks the owner layout, which adds an owner key after the nonce
            // and a proof array at the end.
            var owner = fieldCount == 8;
            var room = new SealedObjectId(reader.ReadByteString());
            var creator = new UserId(new PublicKey(reader.ReadByteString()));
            var nonce = reader.ReadByteString();
            var ownerKey = owner ? new UserId(new PublicKey(reader.ReadByteString())) : null;
            var device = new PublicKey(reader.ReadByteString());
            var count = RecordEncoding.ReadArrayLength(reader);
            // The declared count is checked before the array is allocated, so a large count in the
            // input cannot force a large allocation.
            if (count > MaxItems) throw new FormatException("Too many items.");
            var items = new byte[count][]; for (var i = 0; i < count; i++) items[i] = reader.ReadByteString();
            reader.ReadEndArray();
            var issued = reader.ReadInt64();
            var proof = new List<RoomOwnershipRecord>();
            if (owner)
            {
                var proofCount = RecordEncoding.ReadArrayLength(reader);
                if (proofCount > 32) throw new FormatException("Proof too long.");
                for (var i = 0; i < proofCount; i++) proof.Add(RoomOwnershipRecord.Decode(reader.ReadByteString()));
                reader.ReadEndArray();
            }
            reader.ReadEndArray();
            return new RoomPurge { Room = room, Creator = creator, Nonce = nonce, Owner = ownerKey, Proof = proof, Device = device, Items = items, IssuedAt = issued, Signature = sig };
        }
        catch (Exception outer) when (outer is CborContentException or OverflowException or InvalidOperationException or ArgumentException) { throw new FormatException("Malformed purge request.", outer); }
    }

    private byte[] EncodePayload()
    {
        // Field order here must match Decode exactly, or signatures stop verifying.
        var writer = RecordEncoding.NewWriter(); writer.WriteStartArray(Owner is null ? 6 : 8);
        writer.WriteByteString(Room.Bytes); writer.WriteByteString(Creator.Key.Bytes); writer.WriteByteString(Nonce); if (Owner is not null) writer.WriteByteString(Owner.Key.Bytes);
        writer.WriteByteString(Device.Bytes); writer.WriteStartArray(Items.Count); foreach (var item in Items) writer.WriteByteString(item); writer.WriteEndArray(); writer.WriteInt64(IssuedAt);
        // Each proof record is nested as its own encoded byte string, which Decode hands to
        // RoomOwnershipRecord.Decode.
        if (Owner is not null) { writer.WriteStartArray(Proof.Count); foreach (var p in Proof) writer.WriteByteString(p.Encode()); writer.WriteEndArray(); }
        writer.WriteEndArray(); return writer.Encode();
    }
}
