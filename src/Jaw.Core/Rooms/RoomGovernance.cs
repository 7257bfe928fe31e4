namespace Jaw.Core.Rooms;

using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Objects;
using Jaw.Core.Records;

/// <summary>A signed record that authorizes deleting a room from its host.  The chain of
/// authority starts either at a founding key (empty origin) or at a 32-byte root whose
/// hash, together with the control key, yields the room id.</summary>
public sealed record RoomDelete
{
    /// <summary>Domain for the signature.</summary>
    public const string Domain = "jaw/room-delete/v1";

    /// <summary>The room (sealed object id).</summary>
    public required SealedObjectId Room { get; init; }

    /// <summary>The signing key (a control key).</summary>
    public required PublicKey Control { get; init; }

    /// <summary>The root this chain starts at: empty, or 32 bytes that hash together with
    /// <see cref="Control"/> to the room id.</summary>
    public byte[] Origin { get; init; } = [];

    /// <summary>Unix seconds: when it was issued.</summary>
    public required long IssuedAt { get; init; }

    /// <summary>Signature over the signing input.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Creates a signed room delete; the payload names no installation.</summary>
    public static RoomDelete Sign(SealedObjectId room, SigningKeyPair control, byte[] origin, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(control);
        var record = new RoomDelete
        {
            Room = room,
            Control = control.PublicKey,
            Origin = origin ?? Array.Empty<byte>(),
            IssuedAt = now.ToUnixTimeSeconds()
        };
        // This check runs before signing, so the method never signs an origin that Decode and
        // VerifySignature would refuse.
        if (!record.IsWellFormed)
            throw new ArgumentException("Bad origin.", nameof(origin));
        // The signature covers the domain-tagged payload, so a signature made for another record
        // type cannot be replayed as a room delete.
        var sig = control.Sign(RecordEncoding.SigningInput(Domain, record.EncodePayload()));
        // The signature is set last because the payload excludes it; signing a record that already
        // held one would not change the signed bytes.
        return record with { Signature = sig };
    }
    /// <summary>The origin is either empty or exactly 32 bytes.</summary>
    public bool IsWellFormed => Origin.Length is 0 or 32;

    public bool VerifySignature()
        => IsWellFormed && SigningKeyPair.Verify(Control, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>Whether this authorizes wiping the named room: it is validly signed AND its
    /// chain leads to the room — an origin meeting the id, or (when a header has been read)
    /// a control entry at tier 0.</summary>
    public bool IsFrom(ObjectHeader? header)
    {
        if (!VerifySignature())
            return false;
        // Without a header the only proof is the origin. An empty origin is well formed but can
        // never pass here, so a founding-key delete needs a header.
        if (header is null)
            return Origin.Length == 32
                && SealedObjectId.FromOrigin(Origin, Control) == Room;
        // With a header, authority comes from the room's current control entries instead of the
        // origin: only a tier-0 control entry whose key equals the signer counts, and the header
        // must name the same room.
        return header.Room == Room && header.Controls.Any(c => c.Tier == 0 && c.Key == Control);
    }

    /// <summary>The signed envelope: payload plus signature.</summary>
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Opens a room delete envelope and reads its payload.</summary>
    public static RoomDelete Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            // The field count must match EncodePayload exactly, and ReadEndArray then rejects any
            // trailing field.
            if (reader.ReadStartArray() != 4)
                throw new FormatException("Wrong field count.");
            var record = new RoomDelete
            {
                Room = new SealedObjectId(reader.ReadByteString()),
                Control = new PublicKey(reader.ReadByteString()),
                Origin = reader.ReadByteString(),
                IssuedAt = reader.ReadInt64(),
                Signature = signature
            };
            reader.ReadEndArray();
            if (!record.IsWellFormed)
                throw new FormatException("Bad origin.");
            return record;
        }
        catch (Exception exception) when (exception is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed room delete.", exception);
        }
    }

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // The field order here defines the signed bytes; reordering it breaks every existing
        // signature.
        writer.WriteStartArray(4);
        writer.WriteByteString(Room.Bytes);
        writer.WriteByteString(Control.Bytes);
        writer.WriteByteString(Origin);
        writer.WriteInt64(IssuedAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
/// <summary>One channel of a room: a stable Id plus a display name, a topic, a kind, and
/// optionally the applet it runs (its signing public key) and the applet session's mode.
/// The main channel has Id "main".</summary>
public sealed record RoomChannel(
    string Id,
    string Name,
    string Topic = "",
    ChannelKind Kind = ChannelKind.Text,
    PublicKey? App = null,
    NodeApps.SessionMode AppMode = NodeApps.SessionMode.Room)
{
    /// <summary>
    /// An id is at most 16 characters; "main" (4) fits.
    /// </summary>
    public const int MaxIdLength = 16;
    public const string MainId = "main";
}
