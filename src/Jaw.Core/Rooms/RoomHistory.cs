/*
 * Packages room history for a device that asked for it, and protects room events under an epoch
 * key. RoomHistoryAnswer packs item byte strings into numbered parts with Split. Create signs each
 * part with the responder device key, and Seal encrypts the signed envelope to the asker device.
 * On receipt, TryOpen checks the size, opens the box and passes the envelope to TryDecodeSigned,
 * which parses it, checks its shape and verifies the signature. RoomSeal encrypts a signed
 * RoomEvent into a SealedItem under a fresh nonce, and its TryOpen accepts the event only when
 * room, signature, state label and send time agree with the item.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Modes;

namespace Jaw.Core.Rooms;

public sealed record RoomHistoryAnswer
{
    public const string Domain = "jaw/room-history-answer/v1";
    public const string SealInfo = "jaw/room-history-answer-seal/v1";
    /// <summary>
    /// Byte budget for one part's items. A single item may use 8192 bytes less than this, so with
    /// the defaults an item is at most 49152 bytes and a part at most 57344.
    /// </summary>
    public const int MaxPayloadBytes = 56 * 1024;
    public const int MaxAnswerBytes = 2 * 1024 * 1024;
    public const int MaxParts = 64;
    public const int MaxItems = 1024;
    /// <summary>
    /// Checked in TryOpen before decryption. It leaves 7 KiB above the item budget for the other
    /// fields, the signature and sealing.
    /// </summary>
    public const int MaxSealedLength = 63 * 1024;

    public required SealedObjectId Room { get; init; }
    public required byte[] RequestId { get; init; }
    public required int Part { get; init; }
    public required int Parts { get; init; }
    public required IReadOnlyList<byte[]> Items { get; init; }
    public required UserId Asker { get; init; }
    public required PublicKey AskerDevice { get; init; }
    public required UserId Responder { get; init; }
    public required PublicKey ResponderDevice { get; init; }
    public required long SentAt { get; init; }
    /// <summary>
    /// Empty until Create fills it. EncodePayload covers every other property.
    /// </summary>
    public byte[] Signature { get; init; } = [];

    public static IReadOnlyList<IReadOnlyList<byte[]>> Split(IEnumerable<byte[]> items) => Split(items, MaxPayloadBytes);

    /// <summary>
    /// Packs items in order into parts. Oversized items are skipped, input stops once the total
    /// would pass 2 MiB, and output stops at 64 parts, so callers may get back fewer items than
    /// they passed.
    /// </summary>
    public static IReadOnlyList<IReadOnlyList<byte[]>> Split(IEnumerable<byte[]> items, int maxBytes)
    {
        ArgumentNullException.ThrowIfNull(items);
        ArgumentOutOfRangeException.ThrowIfGreaterThan(maxBytes, MaxPayloadBytes);
        var parts = new List<IReadOnlyList<byte[]>>();
        var current = new List<byte[]>();
        long bytes = 0;
        long total = 0;
        // The per-item cap is the smaller of 49152 and maxBytes. For example, with maxBytes 1000
        // an item of 1001 bytes is dropped while later items still go through.
        foreach (var item in items.Where(item => item.Length <= Math.Min(MaxPayloadBytes - 8192, maxBytes)))
        {
            // Breaking here drops this item and all later ones, even a smaller one that would have
            // fit.
            if (total + item.Length > MaxAnswerBytes) break;
            // A non-empty part closes when it holds 1024 items or this item would push it past
            // maxBytes. With the defaults, two 30000-byte items sum to 60000 > 57344, so each gets
            // its own part.
            if (current.Count > 0 && (current.Count == MaxItems || bytes + item.Length > maxBytes))
            {
                parts.Add(current);
                // At 64 closed parts, the item in hand and all after it are discarded.
                if (parts.Count == MaxParts) return parts;
                current = [];
                bytes = 0;
            }
            current.Add(item);
            bytes += item.Length;
            total += item.Length;
        }
        // Empty or fully filtered input still yields one empty part, so an empty answer can be
        // sent.
        if (current.Count > 0 || parts.Count == 0) parts.Add(current);
        return parts;
    }

    public static RoomHistoryAnswer Create(RoomHistoryAnswer draft, SigningKeyPair responderDevice)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(responderDevice);
        // The draft's existing Signature is ignored, but it must name the signing device as
        // ResponderDevice.
        if (draft.ResponderDevice != responderDevice.PublicKey || !draft.IsWellFormed()) throw new ArgumentException("Bad history answer.", nameof(draft));
        return draft with { Signature = responderDevice.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())) };
    }

    /// <summary>
    /// The payload is re-encoded here, so any property changed after signing makes this false.
    /// </summary>
    public bool VerifySignature() => SigningKeyPair.Verify(ResponderDevice, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    public bool IsEmpty => Items.Count == 0;

    public byte[] Seal(DeviceCertificate askerDevice)
    {
        ArgumentNullException.ThrowIfNull(askerDevice);
        // The asker's device key bytes go in the same position where TryOpen passes the receiver's
        // own key bytes.
        return SealedBox.Seal(askerDevice.EncryptionKey, RecordEncoding.Envelope(EncodePayload(), Signature), SealInfo, askerDevice.DeviceKey.Bytes);
    }

    public static bool TryOpen(EncryptionKeyPair ownEncryption, PublicKey ownDeviceKey, ReadOnlySpan<byte> sealedAnswer, out RoomHistoryAnswer? answer)
    {
        ArgumentNullException.ThrowIfNull(ownEncryption);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        answer = null;
        // Oversized input is rejected before any decryption work.
        if (sealedAnswer.Length > MaxSealedLength || !SealedBox.TryOpen(ownEncryption, sealedAnswer, SealInfo, ownDeviceKey.Bytes, out var signed)) return false;
        return TryDecodeSigned(signed, ownDeviceKey, out answer);
    }

    public byte[] EncodeSigned() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static bool TryDecodeSigned(byte[] signedObject, PublicKey ownDeviceKey, out RoomHistoryAnswer? answer)
    {
        ArgumentNullException.ThrowIfNull(signedObject);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        answer = null;
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(signedObject);
            var r = RecordEncoding.NewReader(payload);
            r.ReadStartArray();
            var room = new SealedObjectId(r.ReadByteString());
            var requestId = r.ReadByteString();
            var part = r.ReadInt32();
            var parts = r.ReadInt32();
            var count = RecordEncoding.ReadArrayLength(r);
            // The count is bounded before allocating, so a forged length cannot force a huge
            // array.
            if (count > MaxItems) return false;
            var items = new byte[count][];
            for (var i = 0; i < count; i++) items[i] = r.ReadByteString();
            r.ReadEndArray();
            // Initializer assignments run in written order, so these reads follow EncodePayload's
            // field order. Reordering the properties would misparse the payload.
            var decoded = new RoomHistoryAnswer
            {
                Room = room, RequestId = requestId, Part = part, Parts = parts, Items = items,
                Asker = new UserId(new PublicKey(r.ReadByteString())), AskerDevice = new PublicKey(r.ReadByteString()),
                Responder = new UserId(new PublicKey(r.ReadByteString())), ResponderDevice = new PublicKey(r.ReadByteString()),
                SentAt = r.ReadInt64(), Signature = signature,
            };
            // Throws, and so rejects, when the outer array holds more than its ten fields.
            r.ReadEndArray();
            // An answer for another device is rejected even when its signature is valid.
            if (decoded.AskerDevice != ownDeviceKey || !decoded.IsWellFormed() || !decoded.VerifySignature()) return false;
            answer = decoded;
            return true;
        }
        catch (Exception exception) when (exception is CborContentException or OverflowException or InvalidOperationException or ArgumentException or FormatException) { return false; }
    }

    /// <summary>
    /// Mirrors Split's limits. It requires 1 &lt;= Parts &lt;= 64 and 0 &lt;= Part &lt; Parts, so
    /// Part 2 of 2 fails, and sums sizes in long to avoid overflow.
    /// </summary>
    private bool IsWellFormed() => RequestId.Length == RoomHistoryRequest.RequestIdLength && Parts is >= 1 and <= MaxParts && Part >= 0 && Part < Parts && Items.Count <= MaxItems && Items.All(item => item.Length <= MaxPayloadBytes - 8192) && Items.Sum(item => (long)item.Length) <= MaxPayloadBytes;

    private byte[] EncodePayload()
    {
        var w = RecordEncoding.NewWriter();
        // Signature is not part of the signed payload.
        w.WriteStartArray(10);
        w.WriteByteString(Room.Bytes);
        w.WriteByteString(RequestId);
        w.WriteInt32(Part);
        w.WriteInt32(Parts);
        w.WriteStartArray(Items.Count);
        foreach (var item in Items) w.WriteByteString(item);
        w.WriteEndArray();
        w.WriteByteString(Asker.Key.Bytes);
        w.WriteByteString(AskerDevice.Bytes);
        w.WriteByteString(Responder.Key.Bytes);
        w.WriteByteString(ResponderDevice.Bytes);
        w.WriteInt64(SentAt);
        w.WriteEndArray();
        return w.Encode();
    }
}

public static class RoomSeal
{
    public static bool IsMessageKind(RoomEventKind kind) => kind is RoomEventKind.Message or RoomEventKind.Edit or RoomEventKind.Delete or RoomEventKind.Command or RoomEventKind.ComponentMessage or RoomEventKind.Interaction or RoomEventKind.FileMessage or RoomEventKind.LinkPreview or RoomEventKind.WorktreeChange or RoomEventKind.TextEdit or RoomEventKind.WorktreeSnapshot or RoomEventKind.SnapshotCheck or RoomEventKind.VersionLabel or RoomEventKind.TextSplit or RoomEventKind.Relay or RoomEventKind.SealedCopies or RoomEventKind.Reaction or RoomEventKind.Annotation;
    /// <summary>
    /// Delivery is neither a message nor a state kind.
    /// </summary>
    public static bool IsStateKind(RoomEventKind kind) => !IsMessageKind(kind) && kind != RoomEventKind.Delivery;

    public static SealedItem Seal(RoomEvent signedEvent, EpochKey epoch, bool labelState = false, bool timed = false, SigningKeyPair? writeKey = null)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);
        ArgumentNullException.ThrowIfNull(epoch);
        if (labelState && !IsStateKind(signedEvent.Kind)) throw new ArgumentException("Only state events can be labelled as state.", nameof(labelState));
        // labelState needs a state kind, and writeKey needs timed.
        if (writeKey is not null && !timed) throw new ArgumentException("Write-signed items are timed.", nameof(writeKey));
        // Six types cover write-signed (always timed), timed or plain, each with or without the
        // state label.
        var type = writeKey is not null
            ? (labelState ? SealedItemType.SignedTimedEncryptedState : SealedItemType.SignedTimedEncrypted)
            : timed ? (labelState ? SealedItemType.TimedEncryptedState : SealedItemType.TimedEncrypted)
            : labelState ? SealedItemType.EncryptedState : SealedItemType.Encrypted;
        // Untimed items store 0, and timed items need the event's positive send time.
        var sentAt = timed ? signedEvent.SentAt : 0L;
        if (timed && sentAt <= 0) throw new ArgumentException("A timed item needs the event's send time.", nameof(signedEvent));
        var nonce = RandomNumberGenerator.GetBytes(12);
        // Type, room, nonce and send time are stored on the item, so TryOpen rebuilds this cipher
        // from the item alone.
        var encrypt = SealedItem.Cipher(epoch, signedEvent.Room, nonce, type, sentAt, true);
        var plain = signedEvent.Encode();
        var ciphertext = new byte[encrypt.GetOutputSize(plain.Length)];
        var written = encrypt.ProcessBytes(plain, ciphertext);
        encrypt.DoFinal(ciphertext.AsSpan(written));
        var sealedItem = new SealedItem(type, signedEvent.Room, epoch.Id, nonce, ciphertext) { SentAt = sentAt };
        return writeKey is null ? sealedItem : sealedItem.SignedBy(writeKey);
    }

    public static bool TryOpen(this SealedItem item, EpochKey epoch, out RoomEvent? signedEvent) => item.TryOpen(epoch, out signedEvent, out _);

    public static bool TryOpen(this SealedItem item, EpochKey epoch, out RoomEvent? signedEvent, out bool fromNewerApp)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(epoch);
        signedEvent = null;
        fromNewerApp = false;
        // A mismatched epoch id fails before any decryption is tried.
        if (!item.IsEncrypted || !epoch.Id.AsSpan().SequenceEqual(item.EpochId)) return false;
        try
        {
            var decrypt = SealedItem.Cipher(epoch, item.Room, item.Nonce, item.Type, item.SentAt, false);
            var plain = new byte[decrypt.GetOutputSize(item.Body.Length)];
            var written = decrypt.ProcessBytes(item.Body, plain);
            decrypt.DoFinal(plain.AsSpan(written));
            var candidate = RoomEvent.Decode(plain);
            // An unknown kind is always rejected. fromNewerApp is set only when the event claims
            // this item's room.
            if (!Enum.IsDefined(candidate.Kind))
            {
                fromNewerApp = candidate.Room == item.Room;
                return false;
            }
            // The decrypted event must agree with the room, state label and send time carried
            // outside the ciphertext.
            if (candidate.Room != item.Room || !candidate.VerifySignature()
                || (item.IsState && !IsStateKind(candidate.Kind))
                || (item.IsTimed && candidate.SentAt != item.SentAt)) return false;
            signedEvent = candidate;
            return true;
        }
        catch (Exception exception) when (exception is InvalidCipherTextException or FormatException) { return false; }
    }
}
