using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>
/// One part of a room's state, signed by a granter device and sealed to one
/// device of the grantee. It carries the room's state events as signed CBOR bytes.
///
/// The whole state need not fit one bundle, so it is carried
/// as <see cref="Parts"/> bundles,
/// each holding some of the <see cref="Events"/>.
/// <see cref="Split(IEnumerable{byte[]})"/> cuts the events into parts of bounded size.
/// Every part is signed by the same granter device.
/// </summary>
/// <remarks>
/// Payload layout (see <see cref="Decode"/>):
/// room id, part index,
/// part count, state events (CBOR byte strings),
/// grantee user id and device key,
/// granter user id and device key, sent at.
/// </remarks>
public sealed partial record RoomStateBundle
{
    public const string Domain = "jaw/room-state-bundle/v1";
    public const string SealInfo = "jaw/room-state/v1";

    /// <summary>
    /// How many event bytes one bundle may hold.
    /// </summary>
    public const int MaxPayloadBytes = 49_152;

    public const int MaxEvents = 256;
    public const int MaxParts = 64;

    /// <summary>
    /// How many sealed bytes a member takes of a bundle, at most.
    /// </summary>
    public const int MaxSealedLength = MaxPayloadBytes * 5 / 4;

    public required SealedObjectId Room { get; init; }

    /// <summary>Which part of the parts this one is (0 ≤ Part &lt; Parts).</summary>
    public required int Part { get; init; }

    /// <summary>How many parts the state is carried in.</summary>
    public required int Parts { get; init; }

    /// <summary>
    /// The state events this part carries, each its own signed CBOR bytes.
    /// </summary>
    public required IReadOnlyList<byte[]> Events { get; init; }

    /// <summary>The member the state is for.</summary>
    public required Identity.UserId Grantee { get; init; }

    /// <summary>The device the bundle is addressed to.</summary>
    public required PublicKey GranteeDevice { get; init; }

    public required Identity.UserId Granter { get; init; }
    public required PublicKey GranterDevice { get; init; }
    public required long SentAt { get; init; }
    public byte[] Signature { get; init; } = [];

    /// <summary>
    /// Cuts a room's encoded state events into parts that fit one event list each,
    /// without splitting an event between two parts
    /// and without leaving an empty part.
    /// An event larger than a part may hold is left out of the parts.
    /// </summary>
    /// <remarks>
    /// Bounded to <see cref="MaxParts"/>: events past the last part are dropped.
    /// </remarks>
    /// <param name="encodedEvents">each event as CBOR bytes.</param>
    public static IReadOnlyList<IReadOnlyList<byte[]>> Split(IEnumerable<byte[]> encodedEvents) =>
        Split(encodedEvents, MaxPayloadBytes);

    /// <summary>
    /// As <see cref="Split(IEnumerable{byte[]})"/>, but to parts no bigger than
    /// <paramref name="maxBytes"/>.
    /// </summary>
    /// <param name="maxBytes">how many payload bytes each part may carry at most.</param>
    public static IReadOnlyList<IReadOnlyList<byte[]>> Split(
        IEnumerable<byte[]> encodedEvents, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(encodedEvents);
        // No part may carry more than a bundle accepts.
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxBytes, MaxPayloadBytes);
        var parts = new List<IReadOnlyList<byte[]>>();
        var current = new List<byte[]>();
        var size = 0;
        // An event longer than 40_960 bytes, or than maxBytes if smaller, is skipped before any
        // part is built, so it never reaches a part; a smaller maxBytes lowers this cap too.
        foreach (var encoded in encodedEvents.Where(encoded => encoded.Length <= Math.Min(
            RoomEvent.MaxEncodedLength, maxBytes)))
        {
            // A part closes before the event that would push it past MaxEvents entries or maxBytes
            // bytes. The Count > 0 check means an event is never put alone into a closed part, so
            // no part is empty. With maxBytes 100 and events of 60, 50 and 40 bytes, the parts are
            // [60] and [50, 40].
            if (current.Count > 0 && (current.Count == MaxEvents ||
                                      size + encoded.Length > maxBytes))
            {
                parts.Add(current);
                // Once MaxParts parts are full, the rest of the events are dropped, including the
                // one just read, and the trailing part is not added.
                if (parts.Count == MaxParts)
                {
                    return parts;
                }
                current = [];
                size = 0;
            }
            current.Add(encoded);
            size += encoded.Length;
        }
        // With no events, or with every event filtered out, this yields an empty list, not one
        // empty part.
        if (current.Count > 0)
        {
            parts.Add(current);
        }
        return parts;
    }

    /// <summary>Signs the draft with the granter's device key.</summary>
    public static RoomStateBundle Create(RoomStateBundle draft, SigningKeyPair granterDevice)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(granterDevice);
        // These are the same bounds Split keeps, so a part from Split with Part and Parts set in
        // range passes. Summing as long keeps many large events from overflowing int.
        if (draft.GranterDevice != granterDevice.PublicKey ||
            draft.Events.Count is 0 or > MaxEvents ||
            draft.Parts is < 1 or > MaxParts ||
            draft.Part < 0 ||
            draft.Part >= draft.Parts ||
            draft.Events.Sum(static e => (long)e.Length) > MaxPayloadBytes)
        {
            throw new ArgumentException("Bad state bundle.", nameof(draft));
        }
        // The signature covers the payload as encoded here, so every field must be set before
        // signing; changing any of them after that makes VerifySignature fail.
        return draft with
        {
            Signature = granterDevice.Sign(RecordEncoding.SigningInput(
                Domain, draft.EncodePayload()))
        };
    }

    /// <summary>
    /// The domain string is part of the signing input, so a signature over another record type's
    /// bytes does not verify as a bundle.
    /// </summary>
    public bool VerifySignature() => SigningKeyPair.Verify(
        GranterDevice, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>
    /// Whichever among the events decodes, belongs to this room, is of a state kind
    /// and carries a valid signature.
    /// </summary>
    public IReadOnlyList<RoomEvent> VerifiedStateEvents()
    {
        var verified = new List<RoomEvent>();
        foreach (var encoded in Events)
        {
            try
            {
                var e = RoomEvent.Decode(encoded);
                // An event from another room or of a non-state kind is dropped quietly, just like
                // an event that does not decode; one bad event does not reject the whole bundle.
                if (e.Room == Room &&
                    RoomSeal.IsStateKind(e.Kind) &&
                    e.VerifySignature())
                {
                    verified.Add(e);
                }
            }
            catch (FormatException)
            {
            }
        }
        return verified;
    }

    public byte[] EncodeSigned() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Reads a signed bundle iff it is addressed to this device and its signature holds.</summary>
    public static bool TryDecodeSigned(
        byte[] signedObject,
        PublicKey ownDeviceKey,
        out RoomStateBundle? bundle)
    {
        ArgumentNullException.ThrowIfNull(signedObject);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        bundle = null;
        try
        {
            var decoded = Decode(signedObject);
            // A bundle with a valid signature that is addressed to another device is refused, so a
            // bundle sealed to one device cannot be replayed to another.
            if (decoded.GranteeDevice != ownDeviceKey ||
                !decoded.VerifySignature())
            {
                return false;
            }
            bundle = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    public byte[] Seal(DeviceCertificate granteeDevice)
    {
        ArgumentNullException.ThrowIfNull(granteeDevice);
        return Seal(granteeDevice.DeviceKey, granteeDevice.EncryptionKey);
    }

    public byte[] Seal(PublicKey granteeDevice, byte[] encryptionKey)
    {
        ArgumentNullException.ThrowIfNull(granteeDevice);
        ArgumentNullException.ThrowIfNull(encryptionKey);
        // The grantee device key is passed with the SealInfo label, and TryOpen passes its own key
        // the same way, so the sealed box opens only for the device it was sealed to.
        return SealedBox.Seal(
            encryptionKey, RecordEncoding.Envelope(EncodePayload(), Signature),
            SealInfo, granteeDevice.Bytes);
    }

    /// <summary>
    /// Opens a sealed bundle addressed to this device and checks its signature.
    /// </summary>
    /// <returns>false for bytes that are too long, do not open, or carry no valid bundle for this device.</returns>
    public static bool TryOpen(
        EncryptionKeyPair ownEncryption, PublicKey ownDeviceKey,
        ReadOnlySpan<byte> sealedBundle, out RoomStateBundle? bundle)
    {
        ArgumentNullException.ThrowIfNull(ownEncryption);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        bundle = null;
        // The length is checked before opening so oversized input is refused without decryption.
        // MaxSealedLength is 49_152 * 5 / 4 = 61_440 bytes, giving room for the envelope and
        // fields around the events.
        if (sealedBundle.Length > MaxSealedLength ||
            !SealedBox.TryOpen(ownEncryption, sealedBundle, SealInfo,
                ownDeviceKey.Bytes, out var openedBundle))
        {
            return false;
        }
        try
        {
            var decoded = Decode(openedBundle);
            // The recipient key that opened the box is also checked against the signed
            // GranteeDevice, so the seal and the signature must name the same device.
            if (decoded.GranteeDevice != ownDeviceKey || !decoded.VerifySignature())
            {
                return false;
            }
            bundle = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>Reads a signed bundle as <see cref="EncodeSigned"/> wrote it; the callers check grantee and signature.</summary>
    private static RoomStateBundle Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            // The field count must match EncodePayload exactly.
            if (reader.ReadStartArray() != 9)
            {
                throw new FormatException("Wrong field count.");
            }
            var room = new SealedObjectId(reader.ReadByteString());
            var part = reader.ReadInt32();
            var parts = reader.ReadInt32();
            var count = RecordEncoding.ReadArrayLength(reader);
            // Checked before allocating, so a forged count cannot force a large array.
            if (count > MaxEvents)
            {
                throw new FormatException("Too many events.");
            }
            var events = new byte[count][];
            for (var i = 0; i < count; i++)
            {
                events[i] = reader.ReadByteString();
            }
            reader.ReadEndArray();
            var bundle = new RoomStateBundle
            {
                Room = room, Part = part, Parts = parts, Events = events,
                Grantee = new Identity.UserId(new PublicKey(reader.ReadByteString())),
                GranteeDevice = new PublicKey(reader.ReadByteString()),
                Granter = new Identity.UserId(new PublicKey(reader.ReadByteString())),
                GranterDevice = new PublicKey(reader.ReadByteString()),
                SentAt = reader.ReadInt64(),
                Signature = signature,
            };
            reader.ReadEndArray();
            return bundle;
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed room state bundle.", e);
        }
    }

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // The array holds 9 items, and each field's order and CBOR type are part of what is
        // signed; adding, removing or reordering a field makes every existing signature fail to
        // verify.
        writer.WriteStartArray(9);
        writer.WriteByteString(Room.Bytes);
        writer.WriteInt32(Part);
        writer.WriteInt32(Parts);
        writer.WriteStartArray(Events.Count);
        foreach (var encodedEvent in Events)
        {
            writer.WriteByteString(encodedEvent);
        }
        writer.WriteEndArray();
        writer.WriteByteString(Grantee.Key.Bytes);
        writer.WriteByteString(GranteeDevice.Bytes);
        writer.WriteByteString(Granter.Key.Bytes);
        writer.WriteByteString(GranterDevice.Bytes);
        writer.WriteInt64(SentAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
