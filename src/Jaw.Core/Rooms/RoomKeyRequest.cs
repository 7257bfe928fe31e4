namespace Jaw.Core.Rooms;

using System;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;

/// <summary>
/// A device of the recipient asking in-band for a room's epoch keys — sealed for the
/// room with the epoch it already holds, so only members who can open the room ask and
/// only the room can tell (RFC-1 §3.14). It carries no authorization of its own: the
/// grant answering it is judged by the current roster, never by the request.
/// </summary>
public sealed record RoomKeyRequest
{
    /// <summary>The signing domain of a request.</summary>
    public const string Domain = "jaw/room-key-request/v1";

    /// <summary>The room whose keys are wanted.</summary>
    public required SealedObjectId Room { get; init; }

    /// <summary>
    /// The user asking — bound by the signature to the device key, but not by any
    /// certificate of its own: nothing here is authorized off a request.
    /// </summary>
    public required UserId User { get; init; }

    /// <summary>The device asking — the grant comes back to this key.</summary>
    public required PublicKey Device { get; init; }

    /// <summary>The moment of asking, in Unix milliseconds.</summary>
    public required long SentAt { get; init; }

    /// <summary>The raw Ed25519 signature over the domain-separated payload.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>
    /// Builds a request for the device's own key and signs it with that same key, so the signature
    /// binds the user, the room and the moment to the device the grant must come back to.
    /// </summary>
    public static RoomKeyRequest Create(SealedObjectId room, UserId user, SigningKeyPair device, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(device);

        RoomKeyRequest request = new()
        {
            Room = room,
            User = user,
            Device = device.PublicKey,
            SentAt = now.ToUnixTimeMilliseconds(),
        };

        // The signature covers the domain-separated payload and never itself, so the record is
        // built first and the signature is set on a copy.
        return request with { Signature = device.Sign(RecordEncoding.SigningInput(Domain, request.EncodePayload())) };
    }

    /// <summary>
    /// Whether <see cref="Signature"/> is the device's own signature over this request.
    /// A request from anyone else is not one of its device's to make.
    /// </summary>
    public bool VerifySignature()
    {
        // The payload is re-encoded from the fields, so any change to the room, user, device or
        // timestamp after signing makes this check fail.
        byte[] payload = EncodePayload();
        return SigningKeyPair.Verify(Device, RecordEncoding.SigningInput(Domain, payload), Signature);
    }

    /// <summary>
    /// The request as a sealed item of its room, for riding this server's own edges
    /// only — a request addressed to "whoever has a key" has no recipient device, so
    /// it never crosses a membership.
    /// </summary>
    public SealedItem ToItem() => new(
        SealedItemType.KeyRequest,
        Room,
        [],
        [],
        RecordEncoding.Envelope(EncodePayload(), Signature));

    /// <summary>Decodes and self-verifies a request delivered as a sealed item.</summary>
    /// <exception cref="FormatException"/>
    public static RoomKeyRequest FromItem(SealedItem item)
    {
        ArgumentNullException.ThrowIfNull(item);

        // Every decoding failure is turned into a FormatException, so callers have a single error
        // to catch for a body that is truncated, mistyped or has too many fields.
        try
        {
            (byte[] payload, byte[] signature) = RecordEncoding.OpenEnvelope(item.Body);
            CborReader reader = RecordEncoding.NewReader(payload);
            reader.ReadStartArray();

            RoomKeyRequest request = new()
            {
                Room = new SealedObjectId(reader.ReadByteString()),
                User = new UserId(new PublicKey(reader.ReadByteString())),
                Device = new PublicKey(reader.ReadByteString()),
                SentAt = reader.ReadInt64(),
                Signature = signature,
            };

            // Reading the end of the array rejects a payload with trailing fields, which the
            // signature over the four-field form would not cover.
            reader.ReadEndArray();

            // The room inside the signed payload must match the room on the item carrying it, so a
            // request cannot be replayed under another room's item.
            return request.Room == item.Room ? request : throw new FormatException("Room mismatch.");
        }
        catch (Exception error) when (error is CborContentException
            or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed key request.", error);
        }
    }

    private byte[] EncodePayload()
    {
        CborWriter writer = RecordEncoding.NewWriter();
        // The field order and the count of four are part of what is signed, and FromItem reads
        // them back in this same order, so both must change together.
        writer.WriteStartArray(4);
        writer.WriteByteString(Room.Bytes);
        writer.WriteByteString(User.Key.Bytes);
        writer.WriteByteString(Device.Bytes);
        writer.WriteInt64(SentAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
