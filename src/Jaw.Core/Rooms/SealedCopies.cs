using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Messaging;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>
/// The same content in one copy per device for devices that need it.
///
/// <para>Room state is propagated wholesale, so each device has to be handed
/// its own sealed copy of each message; a device that leaves the room simply
/// isn't given new copies, which is the only departing a sealed group can do.
/// A payload holds at most <see cref="MaxCopies"/> copies and the messages are split
/// into as many of these as the per-room budget needs.</para>
/// </summary>
public sealed partial record SealedCopies(
    SealedCopiesPurpose Purpose,
    byte[] MessageId,
    IReadOnlyList<SealedCopies.Copy> Copies)
{
    /// <summary>What a direct message's copies are sealed with.</summary>
    public const string DirectMessageInfo = "jaw/direct-room-message/v1";

    /// <summary>What a room's deliveries are sealed with.</summary>
    public const string RoomDeliveryInfo = "jaw/room-delivery/v1";

    /// <summary>The most copies one payload holds.</summary>
    public const int MaxCopies = 8;

    /// <summary>A message id, the MessageId the copies are sealed against.</summary>
    public const int MessageIdLength = 16;

    /// <summary>
    /// Box is sealed for Device's encryption key, with Device in its AAD.
    /// </summary>
    public sealed record Copy(PublicKey Device, byte[] Box);

    /// <summary>Raised by <see cref="Seal"/> when one copy doesn't fit even on its own.</summary>
    public sealed class TooLargeException(string message) : Exception(message);

    /// <summary>
    /// Encodes as [purpose, message id, [[device, box], ...]]. Seal measures this exact encoding
    /// against the carrier's limit.
    /// </summary>
    public byte[] Encode()
    {
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteUInt32((uint)Purpose);
        writer.WriteByteString(MessageId);
        writer.WriteStartArray(Copies.Count);
        foreach (Copy copy in Copies)
        {
            writer.WriteStartArray(2);
            writer.WriteByteString(copy.Device.Bytes);
            writer.WriteByteString(copy.Box);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>The inverse of <see cref="Encode"/>; at most <see cref="MaxCopies"/> copies.</summary>
    private static SealedCopies Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            CborReader reader = RecordEncoding.NewReader(data);
            if (RecordEncoding.ReadArrayLength(reader) != 3)
                throw new FormatException("Not sealed copies.");
            var purpose = (SealedCopiesPurpose)reader.ReadUInt32();
            var messageId = reader.ReadByteString();
            var count = RecordEncoding.ReadArrayLength(reader);
            // The count is checked before the list is sized, so a forged length allocates nothing.
            if (count > MaxCopies)
                throw new FormatException("Too many copies.");
            var copies = new List<Copy>(count);
            for (var i = 0; i < count; i++)
            {
                // Each copy is exactly [device, box].
                reader.ReadStartArray();
                copies.Add(new Copy(new PublicKey(reader.ReadByteString()), reader.ReadByteString()));
                reader.ReadEndArray();
            }
            reader.ReadEndArray();
            reader.ReadEndArray();
            return new SealedCopies(purpose, messageId, copies);
        }
        catch (Exception e) when (e is CborContentException or OverflowException
                                        or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed sealed copies.", e);
        }
    }

    /// <summary>
    /// Seal <paramref name="content"/> once per device, dividing the copies
    /// across payloads so each fits what the carrier holds. Never more than
    /// MaxCopies per payload; splitting is ours to do, not the
    /// caller's. Each copy's AAD names its device, so one opened copy can't be
    /// swapped with another's.
    /// </summary>
    public static IReadOnlyList<SealedCopies> Seal(
        SealedCopiesPurpose purpose,
        SealedObjectId room,
        byte[] messageId,
        ReadOnlySpan<byte> content,
        IReadOnlyList<DeviceCertificate> devices,
        Func<byte[], bool> fits)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(messageId);
        ArgumentNullException.ThrowIfNull(devices);
        ArgumentNullException.ThrowIfNull(fits);
        // Copies are told apart by device key, so two certificates for one device would leave that
        // device with two copies, which TryOpen refuses to open.
        if (messageId.Length != MessageIdLength
            || devices.Count == 0
            || devices.Select(d => d.DeviceKey).Distinct().Count() != devices.Count)
            throw new ArgumentException("Sealed copies need a message id and distinct devices.", nameof(devices));
        var payloads = new List<SealedCopies>();
        var current = new List<Copy>();
        foreach (DeviceCertificate device in devices)
        {
            var copy = new Copy(
                device.DeviceKey,
                SealedBox.Seal(device.EncryptionKey, content, InfoOf(purpose),
                    Aad(room, messageId, device.DeviceKey)));
            // The copy goes into a new list, so the current payload stays as it was if the grown
            // one doesn't fit.
            List<Copy> grown = [.. current, copy];
            // A payload is only grown while it has fewer than MaxCopies and the grown encoding
            // still fits. With MaxCopies at 8, 20 small copies come out as payloads of 8, 8 and 4.
            if (current.Count < MaxCopies && fits(new SealedCopies(purpose, messageId, grown).Encode()))
            {
                current = grown;
                continue;
            }
            // An empty payload that can't take the copy, or a copy that can't fit even alone,
            // would give the same failure on every retry, so the whole seal stops here.
            if (current.Count == 0
                || !fits(new SealedCopies(purpose, messageId, [copy]).Encode()))
                throw new TooLargeException(
                    "This is too long to send to every device. Shorten it or send it as a file.");
            // The full payload is closed and the copy that didn't fit starts the next one.
            payloads.Add(new SealedCopies(purpose, messageId, current));
            current = [copy];
        }
        // The last payload is always added. devices is never empty, so it holds at least one copy.
        payloads.Add(new SealedCopies(purpose, messageId, current));
        return payloads;
    }

    public static IReadOnlyList<SealedCopies> SealDirectMessage(
        SealedObjectId room,
        DirectMessage message,
        IReadOnlyList<DeviceCertificate> devices,
        Func<byte[], bool> fits)
    {
        ArgumentNullException.ThrowIfNull(message);
        return Seal(SealedCopiesPurpose.DirectMessage, room, message.Id,
            message.Encode(), devices, fits);
    }

    /// <summary>
    /// Exactly one copy must name this device. None, or duplicates in a payload someone else built,
    /// read as not for this device.
    /// </summary>
    public bool TryOpen(
        SealedObjectId room,
        EncryptionKeyPair ownEncryption,
        PublicKey ownDevice,
        out byte[] content)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(ownEncryption);
        ArgumentNullException.ThrowIfNull(ownDevice);
        content = [];
        // Devices are matched by key equality, the same key the AAD binds, so a copy moved to
        // another device's entry won't open.
        List<Copy> mine = Copies.Where(c => c.Device == ownDevice).ToList();
        return mine.Count == 1
            && SealedBox.TryOpen(
                ownEncryption,
                mine[0].Box,
                InfoOf(Purpose),
                Aad(room, MessageId, ownDevice),
                out content);
    }

    /// <summary>
    /// Opens the single copy sealed for <paramref name="ownDevice"/>. A device
    /// not named in the payload, a payload that doesn't decode, an undecryptable
    /// copy and a content that doesn't verify as the kind it claims all read as
    /// "not for this device".
    /// </summary>
    /// <param name="carrier">The sealedCopies event carrying the payload.</param>
    /// <param name="members">Both members of the direct room, in either order.</param>
    public static bool TryOpenDirectMessage(
        RoomEvent carrier,
        (UserId, UserId) members,
        EncryptionKeyPair ownEncryption,
        PublicKey ownDevice,
        out DirectMessage message)
    {
        ArgumentNullException.ThrowIfNull(carrier);
        message = null!;
        // A room with the same user on both sides has no peer to check the message's recipient
        // against.
        if (carrier.Kind != RoomEventKind.SealedCopies || members.Item1 == members.Item2)
            return false;
        SealedCopies? payload;
        try
        {
            payload = Decode(carrier.Payload);
        }
        catch (FormatException)
        {
            return false;
        }
        if (payload.Purpose != SealedCopiesPurpose.DirectMessage
            || !payload.TryOpen(carrier.Room, ownEncryption, ownDevice, out byte[] content))
            return false;
        try
        {
            DirectMessage decoded = DirectMessage.Decode(content);
            // The peer is whichever member didn't author the event. An author who is neither
            // member gives null and is refused.
            UserId? peer = carrier.Author == members.Item1
                ? members.Item2
                : carrier.Author == members.Item2
                    ? members.Item1
                    : null;
            // The box only proves the content was sealed for this device. The signature and the
            // match of id, sender, sending device and recipient against the carrier tie it to this
            // event.
            if (peer is null || !decoded.VerifySignature()
                || !payload.MessageId.AsSpan().SequenceEqual(decoded.Id)
                || decoded.From != carrier.Author || decoded.FromDevice != carrier.AuthorDevice
                || decoded.To != peer)
                return false;
            message = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// One copy per device for payloads other objects are delivered with,
    /// each copy carrying its kind along. The copies of one delivery also
    /// share an id, so a device that already holds them can skip them without
    /// opening the box.
    /// </summary>
    public static IReadOnlyList<SealedCopies> SealDeliveries(
        SealedObjectId room,
        byte[] deliveryId,
        IReadOnlyList<(DeviceCertificate Device, DeliveryKind Kind, byte[] SignedObject)> deliveries,
        Func<byte[], bool> fits)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(deliveryId);
        ArgumentNullException.ThrowIfNull(deliveries);
        ArgumentNullException.ThrowIfNull(fits);
        // Kinds are checked before sealing, because the opener refuses any kind it doesn't know.
        if (deliveryId.Length != MessageIdLength
            || deliveries.Count == 0
            || deliveries.Select(d => d.Device.DeviceKey).Distinct().Count() != deliveries.Count
            || deliveries.Any(d => !Enum.IsDefined(d.Kind)))
            throw new ArgumentException(
                "Deliveries need an id, known kinds and distinct devices.", nameof(deliveries));
        var payloads = new List<SealedCopies>();
        var current = new List<Copy>();
        foreach ((DeviceCertificate device, DeliveryKind kind, byte[] signedObject) in deliveries)
        {
            // Kind and object are wrapped together inside the box, so a copy can't be relabelled
            // with another kind outside the seal.
            var writer = new CborWriter(CborConformanceMode.Canonical);
            writer.WriteStartArray(2);
            writer.WriteUInt32((uint)kind);
            writer.WriteByteString(signedObject);
            writer.WriteEndArray();
            var copy = new Copy(
                device.DeviceKey,
                SealedBox.Seal(device.EncryptionKey, writer.Encode(), RoomDeliveryInfo,
                    Aad(room, deliveryId, device.DeviceKey)));
            List<Copy> grown = [.. current, copy];
            // Same packing as Seal: fewer than MaxCopies and the grown payload must fit.
            if (current.Count < MaxCopies && fits(
                    new SealedCopies(SealedCopiesPurpose.RoomDelivery, deliveryId, grown).Encode()))
            {
                current = grown;
                continue;
            }
            // A lone copy that doesn't fit can't be split further.
            if (current.Count == 0 || !fits(
                    new SealedCopies(SealedCopiesPurpose.RoomDelivery, deliveryId, [copy]).Encode()))
                throw new TooLargeException("A delivery for one device doesn't fit a room event.");
            payloads.Add(new SealedCopies(SealedCopiesPurpose.RoomDelivery, deliveryId, current));
            current = [copy];
        }
        payloads.Add(new SealedCopies(SealedCopiesPurpose.RoomDelivery, deliveryId, current));
        return payloads;
    }

    /// <summary>The kind and the signed object, opened like <see cref="TryOpenDirectMessage"/>.</summary>
    public static bool TryOpenDelivery(
        RoomEvent carrier,
        EncryptionKeyPair ownEncryption,
        PublicKey ownDevice,
        out DeliveryKind kind,
        out byte[] signedObject)
    {
        ArgumentNullException.ThrowIfNull(carrier);
        // The out values are reset on every failure path, so callers never see a partial read.
        kind = 0;
        signedObject = [];
        if (carrier.Kind != RoomEventKind.Delivery)
            return false;
        try
        {
            SealedCopies payload = Decode(carrier.Payload);
            if (payload.Purpose != SealedCopiesPurpose.RoomDelivery
                || !payload.TryOpen(carrier.Room, ownEncryption, ownDevice, out byte[] content))
                return false;
            var reader = new CborReader(content, CborConformanceMode.Canonical);
            // The content must be exactly [kind, object] with nothing after it. Any other shape is
            // refused rather than read loosely.
            if (reader.ReadStartArray() != 2)
                return false;
            kind = (DeliveryKind)reader.ReadUInt32();
            signedObject = reader.ReadByteString();
            reader.ReadEndArray();
            // An undefined kind from a newer or foreign sealer is refused, not passed on as a bare
            // number.
            return Enum.IsDefined(kind) && reader.BytesRemaining == 0;
        }
        catch (Exception e) when (e is FormatException or InvalidOperationException or OverflowException)
        {
            kind = 0;
            signedObject = [];
            return false;
        }
    }

    /// <summary>
    /// The purpose picks the info string, so a direct message copy won't open as a delivery, or a
    /// delivery as a direct message.
    /// </summary>
    private static string InfoOf(SealedCopiesPurpose purpose) => purpose switch
    {
        SealedCopiesPurpose.DirectMessage => DirectMessageInfo,
        SealedCopiesPurpose.RoomDelivery => RoomDeliveryInfo,
        _ => throw new ArgumentOutOfRangeException(nameof(purpose))
    };

    /// <summary>
    /// Binds each box to its room, message and device. A copy moved to another room, message or
    /// device fails to open.
    /// </summary>
    private static byte[] Aad(SealedObjectId room, byte[] messageId, PublicKey device)
    {
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(3);
        writer.WriteByteString(room.Bytes);
        writer.WriteByteString(messageId);
        writer.WriteByteString(device.Bytes);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
