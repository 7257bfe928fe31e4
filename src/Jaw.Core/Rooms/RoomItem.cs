using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Records;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Modes;
using Org.BouncyCastle.Crypto.Parameters;

namespace Jaw.Core.Rooms;

/// <summary>
/// One thing in a room's log, in the only shape the room stores or serves:
/// a key request in the clear, or a signed event sealed under an epoch key.
/// </summary>
/// <remarks>
/// <para>Encrypted is an event with its signer and everything else inside,
/// sealed with the epoch key under <see cref="MessageInfo"/>, bound by epoch id and room id.
/// Removal isn't applying a key revocation: it's rotating to an epoch the room won't give you,
/// which keeps the log untouched.</para>
/// <para><see cref="RoomItemType.EncryptedState"/> is an encrypted item whose event is state, with its type
/// bound as well, for the same reason a state event isn't a message.</para>
/// <para><see cref="RoomItemType.TimedEncrypted"/> and <see cref="RoomItemType.TimedEncryptedState"/> also carry
/// the author's send time, bound in the AEAD with the type so neither is editable, and may carry a receipt
/// from the node that forwarded them first. A message is stored exactly once either way.</para>
/// <para>Wire: a canonical CBOR array, the type first, then the room id it's for, then the rest:
/// <code>[type, room, body]</code> a key request,
/// <code>[type, room, epochId, nonce, body]</code> an encrypted item,
/// <code>[type, room, epochId, nonce, sentAt, body, receipt?]</code> a timed one.
/// <see cref="IdOf"/> leaves the receipt out of a timed item's id, so every copy of it is the same row.</para>
/// </remarks>
public sealed record RoomItem(
    RoomItemType Type,
    RoomId Room,
    byte[] EpochId,
    byte[] Nonce,
    byte[] Body)
{
    /// <summary>The HKDF info that derives an item's key from its epoch key, with the room id as
    /// salt.</summary>
    public const string MessageInfo = "jaw/room-message/v1";

    /// <summary>Checked on the raw bytes first, before anything is copied or parsed: 48 KiB.</summary>
    public const int MaxEncodedLength = 49152;

    /// <summary>ChaCha20-Poly1305's normal nonce size.</summary>
    private const int NonceLength = 12;

    /// <summary>The author's send time for a timed item, bound into the AEAD. 0 for anything else.</summary>
    public long SentAt { get; init; }

    /// <summary>Not part of the id, because the same item arrives one way from the author and another way from
    /// whoever got it first, and both copies have to stay the one row that link points to.</summary>
    public RoomItemReceipt? Receipt { get; init; }

    /// <summary>The bytes this item is persisted and served as, a timed item's receipt included when it has
    /// one; anywhere else there's nothing extra for a receipt to ride alongside.</summary>
    public byte[] Encode() => Encode(true);

    /// <summary>What <see cref="Id"/> is taken over: a timed item's own bytes, without whatever receipt
    /// happens to be riding along.</summary>
    public byte[] EncodeWithoutReceipt() => Encode(false);

    private byte[] Encode(bool withReceipt)
    {
        // Canonical, so the same item always encodes to the same bytes and hashes to the same id.
        var w = new CborWriter(CborConformanceMode.Canonical);

        if (IsTimed)
        {
            // Dropping the receipt also drops the seventh slot, so the count alone says whether
            // one is there.
            var receipt = withReceipt ? Receipt : null;
            w.WriteStartArray(receipt == null ? 6 : 7);
            w.WriteUInt32((uint)Type);
            w.WriteByteString(Room.Bytes);
            w.WriteByteString(EpochId);
            w.WriteByteString(Nonce);
            // Written between nonce and body, matching the order DecodeTimed reads it back.
            w.WriteInt64(SentAt);
            w.WriteByteString(Body);
            receipt?.WriteTo(w);
        }
        else if (IsEncrypted)
        {
            // A changed type changes the AAD, so any tampering will fail the authentication tag.
            // The epoch id says which key to try, without trying them all.
            w.WriteStartArray(5);
            w.WriteUInt32((uint)Type);
            w.WriteByteString(Room.Bytes);
            w.WriteByteString(EpochId);
            w.WriteByteString(Nonce);
            w.WriteByteString(Body);
        }
        else
        {
            w.WriteStartArray(3);
            w.WriteUInt32((uint)Type);
            w.WriteByteString(Room.Bytes);
            w.WriteByteString(Body);
        }

        w.WriteEndArray();
        return w.Encode();
    }

    public static RoomItem Decode(ReadOnlyMemory<byte> data)
    {
        // Refusing on length first keeps an oversized input from costing a copy or a parse.
        if (data.Length > MaxEncodedLength) throw new FormatException("Room item too large.");  // before it's copied

        try
        {
            var r = new CborReader(data, CborConformanceMode.Canonical);
            // Canonical mode only accepts definite-length arrays in any case, so this guards the
            // null count rather than a real case.
            var n = r.ReadStartArray() ?? throw new FormatException("Indefinite arrays are not allowed.");
            var type = (RoomItemType)r.ReadUInt32();
            var room = new RoomId(r.ReadByteString());

            // Each branch reads just its own fields; a wrong field count surfaces at ReadEndArray
            // below or as a read error, both turned into FormatException.
            var item = type switch
            {
                RoomItemType.Encrypted or RoomItemType.EncryptedState =>
                    new RoomItem(type, room, r.ReadByteString(), r.ReadByteString(), r.ReadByteString()),
                RoomItemType.KeyRequest =>
                    new RoomItem(type, room, [], [], r.ReadByteString()),
                RoomItemType.TimedEncrypted or RoomItemType.TimedEncryptedState => DecodeTimed(r, type, room, n),
                _ => throw new FormatException("Unknown room item type.")
            };
            r.ReadEndArray();

            // Timed items reach this check too, since IsEncrypted covers them; 16 matches
            // EpochKey.IdLength.
            if (item.IsEncrypted && (item.EpochId.Length != 16 || item.Nonce.Length != NonceLength))
                throw new FormatException("Bad epoch id or nonce.");
            return item;
        }
        catch (Exception exc) when (exc is CborContentException or InvalidOperationException or ArgumentException
            or OverflowException)
        {
            throw new FormatException("Malformed room item.", exc);
        }
    }

    /// <summary>A timed item has six fields bare and seven with a receipt: a count is the receipt's
    /// whole presence rule, and a signature's shape isn't used as a proxy for it being there.</summary>
    /// <remarks>The time has to be a real one: a timed item without one is malformed.</remarks>
    private static RoomItem DecodeTimed(CborReader r, RoomItemType type, RoomId room, int fields)
    {
        if (fields is not (6 or 7)) throw new FormatException("A timed item has 6 or 7 fields.");
        var epochId = r.ReadByteString();
        var nonce = r.ReadByteString();
        var sentAt = r.ReadInt64();
        var body = r.ReadByteString();
        // Zero is what non-timed items carry, so a timed item with 0 or less would be
        // indistinguishable from a missing time.
        if (sentAt <= 0) throw new FormatException("A timed item needs a timestamp.");
        return new RoomItem(type, room, epochId, nonce, body)
        {
            SentAt = sentAt,
            Receipt = fields == 7 ? RoomItemReceipt.ReadFrom(r) : null,
        };
    }

    /// <summary>The id of an item from its stored bytes. For a timed item it's the hash of its bytes without
    /// the receipt, so every copy of it gets the same id whichever way it arrived; for anything else, or bytes
    /// that don't decode, it's the hash of the bytes as they are.</summary>
    public static byte[] IdOf(ReadOnlySpan<byte> encoded)
    {
        // Only the type byte is peeked at before paying for a full decode; one byte or less can't
        // hold a header plus a type.
        if (encoded.Length is <= 1 or > MaxEncodedLength || !IsTimedType(encoded)) return SHA256.HashData(encoded);
        // A timed-looking buffer that won't decode still gets an id, hashed over its raw bytes, so
        // IdOf never throws a FormatException.
        try { return Decode(encoded.ToArray()).Id; } catch (FormatException) { /* the hash */ }
        return SHA256.HashData(encoded);
    }

    /// <summary>
    /// A timed item's id ignores its receipt, so copies with and without one map to the same row.
    /// </summary>
    public byte[] Id => SHA256.HashData(IsTimed ? EncodeWithoutReceipt() : Encode());

    /// <summary>The type sits right after the array's header, so a timed item can be told apart before
    /// decoding any further.</summary>
    private static bool IsTimedType(ReadOnlySpan<byte> encoded) =>
        // The array's header, then the type as a small unsigned integer.
        encoded[1] is 0x04 or 0x05;

    public bool IsEncrypted => Type is RoomItemType.Encrypted or RoomItemType.EncryptedState
        or RoomItemType.TimedEncrypted or RoomItemType.TimedEncryptedState;
    public bool IsState => Type is RoomItemType.EncryptedState or RoomItemType.TimedEncryptedState;
    public bool IsTimed => Type is RoomItemType.TimedEncrypted or RoomItemType.TimedEncryptedState;

    /// <summary>Attaches the receiver's witness claim, for an item being forwarded on for the first time.
    /// Only a timed item carries one.</summary>
    public RoomItem WithReceipt(SigningKeyPair node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (!IsTimed) throw new InvalidOperationException("Only timed items carry receipts.");
        // The receipt is built over this item as it is, before the copy carrying it exists.
        return this with { Receipt = RoomItemReceipt.Create(this, node) };
    }

    /// <summary>True only for a receipt that checks out against this item's own bytes.</summary>
    public bool HasValidReceipt => IsTimed && Receipt is { } r && r.Verify(this);

    // What the type says is reflected in how the contents are treated: messages and message
    // changes stay messages, everything else is state.
    public static bool IsMessageKind(RoomEventKind kind) =>
        kind is RoomEventKind.Message or RoomEventKind.MessageEdit or RoomEventKind.MessageRetract
            or RoomEventKind.MessageReaction or RoomEventKind.MessageUnreact or RoomEventKind.MessageRedact
            or RoomEventKind.MessagePin or RoomEventKind.MessageUnpin;
    /// <summary>
    /// Anything not listed as a message kind counts as state, so a new event kind is state until
    /// it's added above.
    /// </summary>
    public static bool IsStateKind(RoomEventKind kind) => !IsMessageKind(kind);

    /// <summary>Seals a signed event under an epoch: bound to its epoch id and room id, and to the item's kind.</summary>
    public static RoomItem Seal(
        RoomEvent signedEvent,
        EpochKey epoch,
        bool labelState = false,
        bool timed = false)
    {
        ArgumentNullException.ThrowIfNull(signedEvent);
        ArgumentNullException.ThrowIfNull(epoch);
        // Rejected up front, because TryOpen would refuse a state-labelled item whose event isn't
        // state anyway.
        if (labelState && !IsStateKind(signedEvent.Kind)) throw new ArgumentException(
            "Only state events can be labelled as state.", nameof(labelState));

        var type = timed
            ? (labelState ? RoomItemType.TimedEncryptedState : RoomItemType.TimedEncrypted)
            : (labelState ? RoomItemType.EncryptedState : RoomItemType.Encrypted);

        // A timed item carries the event's own send time: the author's clock, bound in the AAD and checked
        // against the event when it's opened. Refused rather than defaulted here, so nothing builds one
        // without it.
        var sentAt = timed ? signedEvent.SentAt : 0;
        // Checked only for timed seals; a plain item's SentAt stays 0 whatever the event says.
        if (timed && sentAt <= 0) throw new ArgumentException("A timed item needs the event's send time.", nameof(signedEvent));

        // A fresh random 12-byte nonce per item; with 96 bits, collisions under one epoch key stay
        // negligible at normal volumes.
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var cipher = Cipher(epoch, signedEvent.Room, nonce, type, sentAt, forEncryption: true);

        // The whole signed event, signer included, sits in the encrypted body.
        var plain = signedEvent.Encode();
        // GetOutputSize includes the 16-byte tag, e.g. a 100-byte event gives a 116-byte body.
        var body = new byte[cipher.GetOutputSize(plain.Length)];
        var n = cipher.ProcessBytes(plain, body);
        // DoFinal writes the remaining output and the tag after what ProcessBytes already
        // produced.
        cipher.DoFinal(body.AsSpan(n));
        return new RoomItem(type, signedEvent.Room, epoch.Id, nonce, body) { SentAt = sentAt };
    }

    /// <summary>Opens under a given epoch. Anything that won't decrypt or authenticate returns false.</summary>
    public bool TryOpen(EpochKey epoch, out RoomEvent? signedEvent)
    {
        ArgumentNullException.ThrowIfNull(epoch);
        signedEvent = null;
        // A mismatched epoch id fails fast, without a key derivation or a decryption attempt.
        if (!IsEncrypted || !epoch.Id.AsSpan().SequenceEqual(EpochId)) return false;

        try
        {
            var cipher = Cipher(epoch, Room, Nonce, Type, SentAt, forEncryption: false);
            var plain = new byte[cipher.GetOutputSize(Body.Length)];
            var n = cipher.ProcessBytes(Body, plain);
            // Throws InvalidCipherTextException on a bad tag, before any plaintext is decoded or
            // trusted.
            cipher.DoFinal(plain.AsSpan(n));

            var ev = RoomEvent.Decode(plain);
            // The event inside has to agree with the item around it: the same room, a good signature,
            // state where the item says state, and the same send time for a timed item.
            if (ev.Room != Room || !ev.VerifySignature()
                || (IsState && !IsStateKind(ev.Kind)) || (IsTimed && ev.SentAt != SentAt))
                return false;

            signedEvent = ev;
            return true;
        }
        catch (Exception exc) when (exc is InvalidCipherTextException or FormatException)
        {
            return false;
        }
    }

    /// <summary>One shared cipher builder, because what it does to the key and the AAD is the security
    /// boundary, and that has to be one place.</summary>
    private static ChaCha20Poly1305 Cipher(
        EpochKey epoch,
        RoomId room,
        byte[] nonce,
        RoomItemType type,
        long sentAt,
        bool forEncryption)
    {
        var key = new byte[32];
        var kdf = new HkdfBytesGenerator(new Sha256Digest());
        // The room id as salt gives every room its own item key even if an epoch key were ever
        // shared across rooms.
        kdf.Init(new HkdfParameters(epoch.Key, room.Bytes.ToArray(), System.Text.Encoding.UTF8.GetBytes(MessageInfo)));
        kdf.GenerateBytes(key);

        // The AAD binds every item to its room and its epoch. State also binds its type, so it can't be
        // passed off as a message, and a timed item binds its type and its send time.
        var aad = new CborWriter(CborConformanceMode.Canonical);
        // Only EncryptedState takes this branch; timed state is handled by the timed branch below.
        if (type == RoomItemType.EncryptedState)
        {
            // [room, epoch, type]
            aad.WriteStartArray(3);
            aad.WriteByteString(room.Bytes);
            aad.WriteByteString(epoch.Id);
            aad.WriteUInt32((uint)type);  // bind the state to the type as well
        }
        else if ((uint)(type - RoomItemType.TimedEncrypted) <= 1)
        {
            // [room, epoch, type, sentAt] and nothing else: a receipt goes on the stored bytes
            // and can be stripped or added without breaking the body, but the time here can't,
            // so a forwarding node can't retime an item afterwards.
            aad.WriteStartArray(4);
            aad.WriteByteString(room.Bytes);
            aad.WriteByteString(epoch.Id);
            aad.WriteUInt32((uint)type);
            // Binding sentAt means SentAt has to be the same value on sealing and opening, or the
            // tag fails.
            aad.WriteInt64(sentAt);
        }
        else
        {
            // Encrypted: [room, epoch].
            aad.WriteStartArray(2);
            aad.WriteByteString(room.Bytes);
            aad.WriteByteString(epoch.Id);
        }
        aad.WriteEndArray();

        var aead = new ChaCha20Poly1305();
        // MAC size in bits; ChaCha20-Poly1305's tag is 16 bytes.
        aead.Init(forEncryption, new AeadParameters(new KeyParameter(key), 128, nonce, aad.Encode()));

        // The key parameter keeps its own copy, so this one is cleared.
        CryptographicOperations.ZeroMemory(key);

        return aead;
    }
}
