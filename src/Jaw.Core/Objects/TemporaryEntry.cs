using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Objects;

/// <summary>
/// The open side of one fetched temporary entry. <see cref="IDisposable"/>: disposes the pickup
/// key.
/// </summary>
public sealed record OpenedTemporaryEntry
    (byte[] Content, SigningKeyPair Pickup) : IDisposable
{
    public void Dispose() => Pickup.Dispose();
}

/// <summary>
/// A temporary-object entry: sealed payload boxes held until the deadline and served to anyone
/// who knows the room ID.<br/>
///
/// <code>
/// [9, room, pickup_key, sent_at, expires_at, [box, ...], write_signature]
/// content = CBOR([seed, plaintext])   sealed per device, info "jaw/temporary-entry/v1",
///                                     AAD = CBOR([room, pickup_key, expires_at])
/// </code>
///
/// └── write_signature signs "jaw/temporary-entry-write/v1" ∥ the body without the signature,
///     made with the writer's key.
/// └── The pickup key is a throw-away: its seed is sealed inside every box.
/// └── The id is SHA-256 over the whole encoded entry, signature included.
/// └── Integrity comes from AEAD binding the boxes to room + pickup_key + expires_at, and
///     from the checks in TryOpen, where the sealed seed must derive pickup_key.
/// </summary>
/// <param name="Room">The room the entry belongs to.</param>
/// <param name="PickupKey">The public half of the throw-away pickup key.</param>
/// <param name="SentAt">Unix milliseconds.</param>
/// <param name="ExpiresAt">Unix milliseconds.</param>
/// <param name="Boxes">One sealed box per recipient device.</param>
public sealed record TemporaryEntry(
    SealedObjectId Room,
    PublicKey PickupKey,
    long SentAt,
    long ExpiresAt,
    IReadOnlyList<byte[]> Boxes)
{
    /// <summary>Envelope type tag, the first element of the encoded array.</summary>
    public const uint TypeTag = 9;

    public const int MaxEncodedLength = 49_152;
    public const int MaxBoxes = 8;

    /// <summary>Total plaintext capacity for 2-8 boxes.</summary>
    public const int MaxContentLength = 4096;

    /// <summary>The one-box plaintext capacity.</summary>
    public const int MaxSingleContentLength = 45_056;

    /// <summary>The domain the write signature is made under.</summary>
    public const string WriteDomain = "jaw/temporary-entry-write/v1";

    /// <summary>The info string the boxes are sealed under.</summary>
    public const string BoxInfo = "jaw/temporary-entry/v1";

    private const int SeedLength = 32;

    /// <summary>30 days.</summary>
    public static readonly TimeSpan MaxLifetime = TimeSpan.FromDays(30);

    public byte[] WriteSignature { get; init; } = Array.Empty<byte>();

    /// <summary>Content ceiling for a box count.</summary>
    public static int MaxContentFor(int boxes) =>
        boxes == 1 ? MaxSingleContentLength : MaxContentLength;

    /// <summary>
    /// The id and the wire form both use the seven-element form that includes the signature.
    /// </summary>
    public byte[] Encode() => Encode(true);

    /// <summary>
    /// Six elements without the signature; this is what the write key signs.
    /// </summary>
    public byte[] SigningBytes() => Encode(false);

    /// <summary>The id: Hash(the whole encoded envelope).</summary>
    public byte[] Id => SHA256.HashData(Encode());

    /// <summary>
    /// Field order here fixes the wire format and must match any decoder and the signature input.
    /// </summary>
    private byte[] Encode(bool withSignature)
    {
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(withSignature ? 7 : 6);
        writer.WriteUInt32(TypeTag);
        writer.WriteByteString(Room.Bytes);
        writer.WriteByteString(PickupKey.Bytes);
        writer.WriteInt64(SentAt);
        writer.WriteInt64(ExpiresAt);
        writer.WriteStartArray(Boxes.Count);
        foreach (var box in Boxes)
            writer.WriteByteString(box);
        writer.WriteEndArray();
        if (withSignature) writer.WriteByteString(WriteSignature);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>Reads the seven-element wire form; FormatException on anything else.</summary>
    public static TemporaryEntry Decode(ReadOnlyMemory<byte> data)
    {
        // Oversized input is refused before any parsing.
        if (data.Length > MaxEncodedLength) throw new FormatException("Entry too large.");
        try
        {
            var reader = new CborReader(data, CborConformanceMode.Canonical, allowMultipleRootLevelValues: false);
            if (RecordEncoding.ReadArrayLength(reader) != 7 || reader.ReadUInt32() != TypeTag)
                throw new FormatException("Bad entry.");
            var room = new SealedObjectId(reader.ReadByteString());
            var pickup = new PublicKey(reader.ReadByteString());
            var sentAt = reader.ReadInt64();
            var expiresAt = reader.ReadInt64();
            // The box count is bounded before the list is allocated.
            var count = RecordEncoding.ReadArrayLength(reader);
            if (count is < 1 or > MaxBoxes) throw new FormatException("Bad box count.");
            var boxes = new byte[count][];
            for (var i = 0; i < count; i++) boxes[i] = reader.ReadByteString();
            reader.ReadEndArray();
            var signature = reader.ReadByteString();
            reader.ReadEndArray();
            if (reader.BytesRemaining != 0 || signature.Length != SigningKeyPair.SignatureLength) throw new FormatException("Bad entry.");
            return new TemporaryEntry(room, pickup, sentAt, expiresAt, boxes) { WriteSignature = signature };
        }
        catch (Exception failure) when (failure is CborContentException or
            OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed entry.", failure);
        }
    }

    /// <summary>
    /// Whether bytes look like this envelope type: the byte after the array head is the type tag.
    /// </summary>
    public static bool LooksLike(ReadOnlySpan<byte> encoded) =>
        encoded.Length > 1 && encoded[1] == TypeTag;

    public bool IsSignedBy(PublicKey writeKey)
    {
        ArgumentNullException.ThrowIfNull(writeKey);
        return SigningKeyPair.Verify(writeKey, RecordEncoding.SigningInput(WriteDomain, SigningBytes()), WriteSignature);
    }

    /// <summary>
    /// Seal an entry for the given devices under a fresh pickup key, signed with the write key.
    /// Refuses too many devices, too much content or too long a lifetime.
    /// </summary>
    public static (TemporaryEntry entry, SigningKeyPair pickup) Create(
        SealedObjectId room, SigningKeyPair writeKey,
        IReadOnlyList<byte[]> devices, ReadOnlySpan<byte> content,
        DateTimeOffset sentAt, DateTimeOffset expiresAt)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(writeKey);
        ArgumentNullException.ThrowIfNull(devices);
        // Zero devices would leave a payload that no one can open.
        if (devices.Count is < 1 or > MaxBoxes)
            throw new ArgumentException($"Seal to 1 to {MaxBoxes} devices.", nameof(devices));
        // A single box may carry up to 45,056 bytes; two to eight boxes share a 4,096-byte limit,
        // which keeps the encoding near MaxEncodedLength.
        if (content.Length > MaxContentFor(devices.Count))
            throw new ArgumentException(
                $"Content is at most {MaxContentFor(devices.Count)} bytes for {devices.Count} devices.",
                nameof(content));
        // Both bounds are checked: the deadline must come after the send time and be at most 30
        // days later.
        if (expiresAt <= sentAt || expiresAt - sentAt > MaxLifetime)
            throw new ArgumentException($"An entry lives at most {MaxLifetime.TotalDays:0} days.", nameof(expiresAt));

        var pickup = SigningKeyPair.Generate();
        // The seed is zeroed in the finally block on every path, but the returned pickup pair
        // stays live for the caller.
        var seed = pickup.ExportPrivateKey();
        try
        {
            // Millisecond precision; the same value goes into the AAD and the record, so they
            // match.
            var expires = expiresAt.ToUnixTimeMilliseconds();

            var body = RecordEncoding.NewWriter();
            body.WriteStartArray(2);
            body.WriteByteString(seed);
            body.WriteByteString(content);
            body.WriteEndArray();
            var plain = body.Encode();

            // The AAD is built from the pickup public key, so a box moved into another entry fails
            // to open.
            var aad = Aad(room, pickup.PublicKey, expires);
            var boxes = devices
                .Select(d => SealedBox.Seal(d, plain, BoxInfo, aad))
                .ToList();
            // The plaintext holds the pickup seed, so it is wiped as soon as every box is sealed.
            CryptographicOperations.ZeroMemory(plain);

            var entry = new TemporaryEntry(room, pickup.PublicKey, sentAt.ToUnixTimeMilliseconds(), expires, boxes);
            // The entry is built first, without a signature, so SigningBytes can be computed and
            // then signed.
            return (entry with
            {
                WriteSignature = writeKey.Sign(RecordEncoding.SigningInput(WriteDomain, entry.SigningBytes())),
            }, pickup);
        }
        catch
        {
            // On failure the caller never receives the pickup pair, so it is disposed here.
            pickup.Dispose();
            throw;
        }
        finally { CryptographicOperations.ZeroMemory(seed); }
    }

    /// <summary>The first box this device's key opens, or null.</summary>
    public OpenedTemporaryEntry? TryOpen(EncryptionKeyPair device)
    {
        ArgumentNullException.ThrowIfNull(device);
        var aad = Aad(Room, PickupKey, ExpiresAt);
        foreach (var box in Boxes)
        {
            // Boxes for other devices fail to open and are skipped; the first box that opens
            // decides the result.
            if (!SealedBox.TryOpen(device, box, BoxInfo, aad, out var plain)) continue;
            try
            {
                // Canonical mode rejects alternative encodings of the same plaintext.
                var reader = new CborReader(plain, CborConformanceMode.Canonical);
                // Once a box has opened, a malformed payload returns null at once rather than
                // trying the remaining boxes.
                if (RecordEncoding.ReadArrayLength(reader) != 2) return null;
                var seed = reader.ReadByteString();
                var content = reader.ReadByteString();
                reader.ReadEndArray();
                // Content is bounded by the one-box limit, the largest any valid entry carries.
                if (seed.Length != SeedLength || content.Length > MaxSingleContentLength) return null;
                var pickup = SigningKeyPair.Import(seed);
                CryptographicOperations.ZeroMemory(seed);
                // The sealed key must be the one the entry names.
                if (pickup.PublicKey != PickupKey)
                {
                    pickup.Dispose();
                    return null;
                }
                return new OpenedTemporaryEntry(content, pickup);
            }
            catch (Exception ex) when (ex is CborContentException or OverflowException
                or InvalidOperationException or ArgumentException or FormatException)
            {
                return null;
            }
            finally { CryptographicOperations.ZeroMemory(plain); }
        }
        return null;
    }

    /// <summary>
    /// The pickup request for this entry, made with the opened pickup key.
    /// </summary>
    public TemporaryPickup CollectWith(SigningKeyPair pickup)
    {
        ArgumentNullException.ThrowIfNull(pickup);
        // Prevents signing a pickup for an entry with a key other than the one this entry names.
        if (pickup.PublicKey != PickupKey)
            throw new ArgumentException("That isn't this entry's pickup key.", nameof(pickup));
        // Binds the pickup to this entry's id, which is a hash over the full signed encoding.
        return TemporaryPickup.Create(Room, Id, ExpiresAt, pickup);
    }

    /// <summary>AAD binding the boxes to the room, the pickup key and the deadline.</summary>
    private static byte[] Aad(SealedObjectId room, PublicKey pickup, long expiresAt)
    {
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteByteString(room.Bytes);
        writer.WriteByteString(pickup.Bytes);
        writer.WriteInt64(expiresAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
