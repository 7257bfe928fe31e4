using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Jaw.Core.Objects;

/// <summary>
/// One object item on the wire: encrypted application content, an encrypted state change,
/// a group-key request, or the object's header.
/// </summary>
/// <remarks>
/// <see cref="SealedItemType.TimedEncrypted"/> and
/// <see cref="SealedItemType.TimedEncryptedState"/> add a storing node's timestamp and
/// optional receipt; the timestamp is bound into the AEAD additional data.
/// <see cref="SealedItemType.SignedTimedEncrypted"/> and
/// <see cref="SealedItemType.SignedTimedEncryptedState"/> also carry a 64-byte write
/// signature over <see cref="WriteSigningBytes"/> (domain "<see cref="WriteDomain"/>").
/// </remarks>
public sealed record SealedItem(SealedItemType Type, SealedObjectId Room,
    byte[] EpochId, byte[] Nonce, byte[] Body)
{
    /// <summary>The HKDF info string under which message item keys are derived.</summary>
    public const string MessageInfo = "jaw/room-message/v1";
    /// <summary>The encoding ceiling, signature included — enforced before CBOR reading so hostile input stays cheap in memory.</summary>
    public const int MaxEncodedLength = 49_152;
    /// <summary>ChaCha20-Poly1305 nonces are 96 bits.</summary>
    internal const int NonceLength = 12;

    /// <summary>The storing node's timestamp; 0 on the untimed kinds.</summary>
    public long SentAt { get; init; }
    /// <summary>The storing node's countersignature; absent until stored at a node.</summary>
    public SealedItemReceipt? Receipt { get; init; }
    /// <summary>A signed item kind's signature over <see cref="WriteSigningBytes"/> under the item's author key; empty on every other kind.</summary>
    public byte[] WriteSignature { get; init; } = [];
    /// <summary>The write signature's domain — "jaw/object-item-write/v1".</summary>
    public const string WriteDomain = "jaw/object-item-write/v1";

    /// <summary>True for an encrypted kind: epoch-referencing.</summary>
    public bool IsEncrypted => Type is SealedItemType.Encrypted or SealedItemType.EncryptedState
        or SealedItemType.TimedEncrypted or SealedItemType.TimedEncryptedState
        or SealedItemType.SignedTimedEncrypted or SealedItemType.SignedTimedEncryptedState;
    /// <summary>True for a state change (the header included).</summary>
    public bool IsState => Type is SealedItemType.EncryptedState or SealedItemType.TimedEncryptedState
        or SealedItemType.SignedTimedEncryptedState or SealedItemType.Header;
    /// <summary>True for a timestamped kind — exactly one timestamp, with its receipt.</summary>
    public bool IsTimed => Type is SealedItemType.TimedEncrypted or SealedItemType.TimedEncryptedState
        or SealedItemType.SignedTimedEncrypted or SealedItemType.SignedTimedEncryptedState;
    /// <summary>True for a signed kind — it carries a write signature.</summary>
    public bool IsWriteSigned => Type is SealedItemType.SignedTimedEncrypted or SealedItemType.SignedTimedEncryptedState;

    /// <summary>Canonical encoding: [type, roomId, epochId, nonce, body], +sentAt on timed kinds, +signature on the signed kinds, +receipt when a node has stored it.</summary>
    public byte[] Encode() => Encode(withReceipt: true, withWriteSignature: true);

    /// <summary>
    /// Both flags exist so the receipt and the signature can be left out: the id and the receipt
    /// cover the bytes without the receipt, and the write signature covers the bytes without
    /// itself.
    /// </summary>
    private byte[] Encode(bool withReceipt, bool withWriteSignature)
    {
        var w = new CborWriter(CborConformanceMode.Canonical);
        if (IsTimed)
        {
            var receipt = withReceipt ? Receipt : null;
            var withSignature = IsWriteSigned && withWriteSignature;
            // Timed arrays hold 6 fields, plus 1 for a signature and 1 for a receipt, so a stored
            // signed item is 8 fields; DecodeTimed accepts exactly these counts.
            w.WriteStartArray(6 + (withSignature ? 1 : 0) + (receipt is not null ? 1 : 0));
            w.WriteUInt32((uint)Type);
            w.WriteByteString(Room.Bytes);
            w.WriteByteString(EpochId);
            w.WriteByteString(Nonce);
            // The timestamp sits before the body, and the signature and receipt come after it, in
            // the order DecodeTimed reads them.
            w.WriteInt64(SentAt);
            w.WriteByteString(Body);
            if (withSignature) w.WriteByteString(WriteSignature);
            receipt?.WriteTo(w);
        }
        else if (IsEncrypted)
        {
            w.WriteStartArray(5);
            w.WriteUInt32((uint)Type);
            w.WriteByteString(Room.Bytes);
            w.WriteByteString(EpochId);
            w.WriteByteString(Nonce);
            w.WriteByteString(Body);
        }
        else
        {
            // Key requests and headers carry no epoch or nonce, so only type, room and body are
            // written.
            w.WriteStartArray(3);
            w.WriteUInt32((uint)Type);
            w.WriteByteString(Room.Bytes);
            w.WriteByteString(Body);
        }
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>Bounds, shape, and field lengths checked before use — the record library's discipline, by hand, for an item that is not a signed record.</summary>
    public static SealedItem Decode(ReadOnlyMemory<byte> data)
    {
        // The size is checked before any CBOR is parsed, so oversized input costs nothing beyond
        // this comparison.
        if (data.Length > MaxEncodedLength) throw new FormatException("Room item too large.");
        try
        {
            // Canonical mode rejects non-canonical input, so a decoded item re-encodes to the same
            // bytes and keeps the same Id.
            var r = new CborReader(data, CborConformanceMode.Canonical);
            var length = r.ReadStartArray()
                ?? throw new FormatException("Indefinite arrays are not allowed.");
            var type = (SealedItemType)r.ReadUInt32();
            var room = new SealedObjectId(r.ReadByteString());
            var item = type switch
            {
                SealedItemType.Encrypted or SealedItemType.EncryptedState =>
                    new SealedItem(type, room, r.ReadByteString(), r.ReadByteString(), r.ReadByteString()),
                SealedItemType.KeyRequest or SealedItemType.Header =>
                    new SealedItem(type, room, [], [], r.ReadByteString()),
                SealedItemType.TimedEncrypted or SealedItemType.TimedEncryptedState
                    or SealedItemType.SignedTimedEncrypted or SealedItemType.SignedTimedEncryptedState =>
                    DecodeTimed(r, type, room, length),
                _ => throw new FormatException("Unknown room item type."),
            };
            // Any trailing fields beyond the expected shape make ReadEndArray throw, which
            // surfaces as a malformed item.
            r.ReadEndArray();
            // Untimed encrypted kinds take their epoch and nonce lengths from the input with no
            // other check, so both lengths are enforced here for every encrypted kind.
            if (item.IsEncrypted && (item.EpochId.Length != EpochKey.IdLength || item.Nonce.Length != NonceLength))
                throw new FormatException("Bad epoch id or nonce.");
            return item;
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            // CBOR and argument failures are all turned into FormatException, so callers catch a
            // single exception type for bad input.
            throw new FormatException("Malformed room item.", e);
        }
    }

    /// <summary>
    /// The timed kinds' shapes: 6 or 7 fields unsigned, 7 or 8 signed (timestamp and
    /// write signature before any receipt) — anything else is rejected.
    /// </summary>
    private static SealedItem DecodeTimed(CborReader r, SealedItemType type, SealedObjectId room, int fields)
    {
        var signed = type is SealedItemType.SignedTimedEncrypted or SealedItemType.SignedTimedEncryptedState;
        var core = signed ? 7 : 6;
        // With a signed item, 7 fields means no receipt and 8 means a receipt; with an unsigned
        // item, 6 and 7 mean the same.
        if (fields != core && fields != core + 1)
            throw new FormatException($"This item has {core} or {core + 1} fields.");
        var epoch = r.ReadByteString();
        var nonce = r.ReadByteString();
        var sentAt = r.ReadInt64();
        var body = r.ReadByteString();
        // A zero or negative timestamp is rejected, since 0 is the value untimed kinds carry.
        if (sentAt <= 0) throw new FormatException("A timed item needs a timestamp.");
        var writeSignature = signed ? r.ReadByteString() : [];
        // Receipts use the same 64-byte signature length, checked in ReadFrom.
        if (signed && writeSignature.Length != Crypto.SigningKeyPair.SignatureLength) throw new FormatException("Bad write signature length.");
        return new SealedItem(type, room, epoch, nonce, body)
        {
            SentAt = sentAt,
            WriteSignature = writeSignature,
            Receipt = fields == core + 1 ? SealedItemReceipt.ReadFrom(r) : null,
        };
    }

    // ---- Signed kinds: the write signature -----------------------------------------

    /// <summary>This signed item with a write signature by its author's key over <see cref="WriteSigningBytes"/> under <see cref="WriteDomain"/>.</summary>
    public SealedItem SignedBy(Crypto.SigningKeyPair writeKey)
    {
        ArgumentNullException.ThrowIfNull(writeKey);
        // Only signed kinds have a signature field on the wire, so signing any other kind would
        // produce a signature that Encode drops.
        if (!IsWriteSigned) throw new InvalidOperationException("Only write-signed types carry a write signature.");
        return this with
        {
            WriteSignature = writeKey.Sign(Records.RecordEncoding.SigningInput(WriteDomain, WriteSigningBytes())),
        };
    }

    /// <summary>Whether this signed item's write signature verifies under the given key — false (not an exception) for unsigned kinds, so callers can skip rather than abort on a hostile post.</summary>
    public bool IsSignedBy(Crypto.PublicKey writeKey)
    {
        ArgumentNullException.ThrowIfNull(writeKey);
        // The signing input leaves out the receipt and the signature itself, so adding a receipt
        // later does not break the write signature.
        return IsWriteSigned && Crypto.SigningKeyPair.Verify(
            writeKey, Records.RecordEncoding.SigningInput(WriteDomain, WriteSigningBytes()), WriteSignature);
    }

    // ---- The header as item ---------------------------------------------------------

    /// <summary>A group's header item: its unencrypted wire form, signature included.</summary>
    public static SealedItem ForHeader(ObjectHeader header)
    {
        ArgumentNullException.ThrowIfNull(header);
        return new SealedItem(SealedItemType.Header, header.Room, [], [], header.Encode());
    }

    /// <summary>The carried header — but only as unencrypted bytes whose declared room is this item's, else null; signature validity is not checked here.</summary>
    public ObjectHeader? TryHeader()
    {
        if (Type != SealedItemType.Header) return null;
        try
        {
            var header = ObjectHeader.Decode(Body);
            // A header whose declared room differs from the item's room is treated as absent, so
            // it cannot be replayed into another room.
            return header.Room == Room ? header : null;
        }
        catch (FormatException) { return null; }
    }

    // ---- Relay identity ------------------------------------------------------------

    /// <summary>The item id a relay needs without importing the app codec. Timed payloads share SealedItem.Id.</summary>
    public static byte[] IdOf(ReadOnlySpan<byte> encoded)
    {
        // Gate the inspect copy with the same size ceiling as Decode: without the
        // check, any payload of any size gets a full copy to read one byte —
        // exactly the memory cost Decode's ceiling exists to bound.
        if (encoded.Length <= MaxEncodedLength && encoded.Length > 1 && IsTimedType(encoded))
        {
            // Timed items are hashed without their receipt, so a stored copy and an unstored copy
            // get the same id; if decoding fails, the raw bytes are hashed instead.
            try { return Decode(encoded.ToArray()).Id; }
            catch (FormatException) { }
        }
        // For untimed kinds this equals Id, because a valid item is canonical and Id hashes its
        // canonical encoding.
        return SHA256.HashData(encoded);
    }

    /// <summary>SHA-256 of the canonical encoding; timed kinds hash it without the receipt.</summary>
    public byte[] Id => SHA256.HashData(IsTimed ? EncodeWithoutReceipt() : Encode());

    /// <summary>This item without its receipt — what a node countersigns, and the hash every receipt covers.</summary>
    public byte[] EncodeWithoutReceipt() => Encode(withReceipt: false, withWriteSignature: true);

    /// <summary>This item's bytes without its write signature — the signed input the signature covers.</summary>
    public byte[] WriteSigningBytes() => Encode(withReceipt: false, withWriteSignature: false);

    /// <summary>
    /// Byte 0 is the array header and byte 1 is the type, since every type value fits in one CBOR
    /// byte; the caller makes sure the length is greater than 1.
    /// </summary>
    private static bool IsTimedType(ReadOnlySpan<byte> encoded)
        => encoded[1] is (byte)SealedItemType.TimedEncrypted or (byte)SealedItemType.TimedEncryptedState
            or (byte)SealedItemType.SignedTimedEncrypted or (byte)SealedItemType.SignedTimedEncryptedState;

    // ---- Timed items: the node receipt ---------------------------------------------

    /// <summary>This timed item with a receipt countersigned by the given node.</summary>
    public SealedItem WithReceipt(Crypto.SigningKeyPair node)
    {
        ArgumentNullException.ThrowIfNull(node);
        if (!IsTimed) throw new InvalidOperationException("Only timed items carry receipts.");
        // The receipt signs Id, which leaves the receipt out, so replacing a receipt never changes
        // what it covers.
        return this with { Receipt = SealedItemReceipt.Create(this, node) };
    }

    /// <summary>True when the receipt is over this item's content (exact copies verify everywhere). Whether the receipt's node is trusted is the caller's question.</summary>
    public bool HasValidReceipt => IsTimed && Receipt is not null && Receipt.Verify(this);

    /// <summary>The per-item AEAD: a key derived by HKDF-SHA256 from the epoch key, salted with
    /// the room id, and additional data binding the room and epoch id — plus the type on
    /// <see cref="SealedItemType.EncryptedState"/>, and the type and timestamp on timed kinds.</summary>
    internal static Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305 Cipher(EpochKey epoch, SealedObjectId room, byte[] nonce, SealedItemType type, long sentAt, bool forEncryption)
    {
        var cipherKey = new byte[EpochKey.KeyLength];
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        // Salting with the room id gives each room a different item key even under the same epoch
        // key.
        hkdf.Init(new HkdfParameters(epoch.Key, room.Bytes.ToArray(), System.Text.Encoding.UTF8.GetBytes(MessageInfo)));
        hkdf.GenerateBytes(cipherKey);
        var aad = new CborWriter(CborConformanceMode.Canonical);
        // EncryptedState adds its type so that a state body cannot be opened as a plain message;
        // plain Encrypted keeps the 2-field additional data.
        if (type == SealedItemType.EncryptedState)
        {
            aad.WriteStartArray(3);
            aad.WriteByteString(room.Bytes);
            aad.WriteByteString(epoch.Id);
            aad.WriteUInt32((uint)SealedItemType.EncryptedState);
        }
        else if (type is SealedItemType.TimedEncrypted or SealedItemType.TimedEncryptedState
            or SealedItemType.SignedTimedEncrypted or SealedItemType.SignedTimedEncryptedState)
        {
            aad.WriteStartArray(4);
            aad.WriteByteString(room.Bytes);
            aad.WriteByteString(epoch.Id);
            aad.WriteUInt32((uint)type);
            // The timestamp is bound into the additional data, so changing SentAt makes decryption
            // fail.
            aad.WriteInt64(sentAt);
        }
        else
        {
            aad.WriteStartArray(2);
            aad.WriteByteString(room.Bytes);
            aad.WriteByteString(epoch.Id);
        }
        aad.WriteEndArray();
        var cipher = new Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305();
        cipher.Init(forEncryption, new AeadParameters(new KeyParameter(cipherKey), 128, nonce, aad.Encode()));
        // The key is zeroed only after Init, which has already taken its copy of the key.
        CryptographicOperations.ZeroMemory(cipherKey);
        return cipher;
    }
}

/// <summary>
/// A node's storage receipt over a timed item: its key and a signature over the item's
/// room, its id, and its timestamp. Receipts authenticate nothing about content; whether
/// the node is trusted is the caller's decision.
/// </summary>
public sealed record SealedItemReceipt(Identity.NodeId Node, byte[] Signature)
{
    /// <summary>The domain string under which every item receipt signs ("jaw/room-item-receipt/v1").</summary>
    public const string Domain = "jaw/room-item-receipt/v1";

    /// <summary>Signed by the storing node, over [room, id, sentAt].</summary>
    public static SealedItemReceipt Create(SealedItem item, Crypto.SigningKeyPair node)
    {
        ArgumentNullException.ThrowIfNull(item);
        ArgumentNullException.ThrowIfNull(node);
        return new SealedItemReceipt(new Identity.NodeId(node.PublicKey),
            node.Sign(SigningInput(item)));
    }

    /// <summary>True if <see cref="Signature"/> covers this item's content under <see cref="Node"/>.<see cref="Identity.NodeId.Key"/> — which the caller decides whether to trust.</summary>
    public bool Verify(SealedItem item)
    {
        ArgumentNullException.ThrowIfNull(item);
        return item.IsTimed && Crypto.SigningKeyPair.Verify(Node.Key, SigningInput(item), Signature);
    }

    private static byte[] SigningInput(SealedItem item)
    {
        var w = Records.RecordEncoding.NewWriter();
        w.WriteStartArray(3);
        w.WriteByteString(item.Room.Bytes);
        // The receipt signs the receipt-free Id, so the signature stays valid once the receipt is
        // attached.
        w.WriteByteString(item.Id);
        w.WriteInt64(item.SentAt);
        w.WriteEndArray();
        return Records.RecordEncoding.SigningInput(Domain, w.Encode());
    }

    internal void WriteTo(CborWriter w)
    {
        w.WriteStartArray(2);
        w.WriteByteString(Node.Key.Bytes);
        w.WriteByteString(Signature);
        w.WriteEndArray();
    }

    internal static SealedItemReceipt ReadFrom(CborReader r)
    {
        // A receipt with any field count other than 2, or an indefinite-length array, is rejected
        // here.
        if (r.ReadStartArray() != 2) throw new FormatException("A receipt has 2 fields.");
        var node = new Identity.NodeId(new Crypto.PublicKey(r.ReadByteString()));
        var signature = r.ReadByteString();
        r.ReadEndArray();
        // This length check runs after the array is closed, so a wrong-length signature is still
        // rejected before a receipt is built.
        if (signature.Length != Crypto.SigningKeyPair.SignatureLength) throw new FormatException("Bad receipt signature length.");
        return new SealedItemReceipt(node, signature);
    }
}
