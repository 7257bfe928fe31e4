/*
 * Builds, signs, serializes and parses a bearer proof that ties one storage entry in a room to a
 * pickup public key until an expiry time. Create signs the four-field form from SigningBytes under
 * Domain, and Verify recomputes that same input. Encode appends the signature as a fifth field,
 * and Decode reads that layout back. Decode only checks structure, so callers need Verify to check
 * the signature and Collects to match a retained entry.
 */
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Objects;

/// <summary>Signed proof that a collection key may collect one storage entry.</summary>
public sealed record TemporaryPickup(
    SealedObjectId Room,
    byte[] EntryId,
    PublicKey PickupKey,
    long ExpiresAt,
    byte[] Signature)
{
    /// <summary>Protocol upper bound.</summary>
    public const int MaxEncodedLength = 256;

    /// <summary>Signing domain.</summary>
    public const string Domain = "jaw/temporary-collect/v1";

    /// <summary>Create and sign.</summary>
    public static TemporaryPickup Create(
        SealedObjectId room,
        byte[] entryId,
        long expiresAt,
        SigningKeyPair pickup)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(entryId);
        ArgumentNullException.ThrowIfNull(pickup);
        // The signature starts empty because SigningBytes leaves it out, so this placeholder does
        // not affect what gets signed.
        var unsigned = new TemporaryPickup(room, entryId, pickup.PublicKey, expiresAt, []);
        // The copy keeps every signed field and only fills in Signature, so Verify on the result
        // rebuilds the same signing input.
        return unsigned with
        {
            Signature = pickup.Sign(RecordEncoding.SigningInput(Domain, unsigned.SigningBytes()))
        };
    }

    /// <summary>Stable client pickup key.</summary>
    public string Key => Convert.ToHexString(EntryId) + ":" + Convert.ToHexString(PickupKey.Bytes);

    /// <summary>Signature valid for the public bearer key.</summary>
    public bool Verify() =>
        SigningKeyPair.Verify(
            PickupKey,
            RecordEncoding.SigningInput(Domain, SigningBytes()),
            Signature);

    /// <summary>True only if this is the matching retained entry.</summary>
    public bool Collects(TemporaryEntry entry)
    {
        ArgumentNullException.ThrowIfNull(entry);
        // FixedTimeEquals returns false when the lengths differ, so an entry id of any other
        // length is rejected rather than throwing.
        return entry.Room == Room &&
            entry.PickupKey == PickupKey &&
            System.Security.Cryptography.CryptographicOperations.FixedTimeEquals(entry.Id, EntryId);
    }

    /// <summary>Bytes covered by the bearer signature.</summary>
    public byte[] SigningBytes()
    {
        var writer = RecordEncoding.NewWriter();
        // The field order must match the first four fields of Encode and the order that Decode
        // reads them in.
        writer.WriteStartArray(4);
        writer.WriteByteString(Room.Bytes);
        writer.WriteByteString(EntryId);
        writer.WriteByteString(PickupKey.Bytes);
        writer.WriteInt64(ExpiresAt);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>Encode.</summary>
    public byte[] Encode()
    {
        var writer = RecordEncoding.NewWriter();
        // This is the signed layout with Signature added as a fifth element.
        writer.WriteStartArray(5);
        writer.WriteByteString(Room.Bytes);
        writer.WriteByteString(EntryId);
        writer.WriteByteString(PickupKey.Bytes);
        writer.WriteInt64(ExpiresAt);
        writer.WriteByteString(Signature);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>Decode.</summary>
    public static TemporaryPickup Decode(ReadOnlyMemory<byte> data)
    {
        // Oversized input is rejected before any parsing work.
        if (data.Length > MaxEncodedLength) throw new FormatException("Collection too large.");
        try
        {
        // Canonical mode rejects non-canonical byte forms, and a single root value means
        // concatenated records are refused.
        var reader = new CborReader(
            data,
            conformanceMode: CborConformanceMode.Canonical,
            allowMultipleRootLevelValues: false);
        if (RecordEncoding.ReadArrayLength(reader) != 5) throw new FormatException("Bad collection.");
        var room = new SealedObjectId(reader.ReadByteString());
        var entryId = reader.ReadByteString();
        var pickup = new PublicKey(reader.ReadByteString());
        var expires = reader.ReadInt64();
        var signature = reader.ReadByteString();
        reader.ReadEndArray();
        // Trailing bytes fail the parse, as does an entry id that is not 32 bytes or an expiry of
        // zero or less.
        if (reader.BytesRemaining != 0 || entryId.Length != 32 ||
            signature.Length != SigningKeyPair.SignatureLength || expires <= 0)
            throw new FormatException("Bad collection.");
        return new TemporaryPickup(room, entryId, pickup, expires, signature);
        }
        catch (Exception failure) when (failure is CborContentException or
            OverflowException or InvalidOperationException or ArgumentException)
        {
            // Parser and constructor errors are turned into one FormatException type for callers.
            throw new FormatException("Malformed collection.", failure);
        }
    }
}
