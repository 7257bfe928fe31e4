using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Encoding;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Objects;

/// <summary>
/// A scoped ID for an object that never stores control authority.
///
/// <code>
/// OriginN = SHA256("jaw/room-origin/v1" || CBOR([creator, N]))
/// room    = SHA256("jaw/room-id/v2"     || CBOR([OriginN, K]))
/// </code>
///
/// └── K       First control key.
/// └── OriginN Creator-scoped keyless nonce. Derive unknown IDs only by guess.
/// └── N       Copy in the root entry: 16-byte salt ∥ K.
/// └── creator Already public on the signed entry that publishes the room.
///
/// The room entry is the root control row. Later control changes are linked rows.
/// </summary>
public sealed class SealedObjectId : IEquatable<SealedObjectId>
{
    /// <summary>32</summary>
    public const int Length = 32;

    /// <summary>The ID derivation domain.</summary>
    public const string Domain = "jaw/room-id/v2";

    /// <summary>The domain behind OriginN.</summary>
    public const string OriginDomain = "jaw/room-origin/v1";

    /// <summary>16 bytes.</summary>
    public const int SaltLength = 16;

    /// <summary>16-byte salt + 32-byte first control key.</summary>
    public const int NonceLength = 48;

    private readonly byte[] _bytes;

    public SealedObjectId(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != Length)
            throw new ArgumentException($"Room ids are {Length} bytes.", nameof(bytes));
        // Copies the caller's span, so later changes to the source buffer cannot alter the id.
        _bytes = bytes.ToArray();
    }

    public ReadOnlySpan<byte> Bytes => _bytes;

    /// <summary>
    /// Derive a room ID and a fresh seal nonce, from the control key the room is made under.
    /// This happens on the creating device alone.
    /// </summary>
    public static (SealedObjectId id, byte[] nonce) New(UserId creator, PublicKey firstControl)
    {
        ArgumentNullException.ThrowIfNull(firstControl);
        // The random salt gives each room made by the same creator under the same key a distinct
        // id.
        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        // Nonce layout: bytes 0-15 are the salt and bytes 16-47 the first control key, 48 in all.
        byte[] nonce = [.. salt, .. firstControl.Bytes];
        // The nonce is exactly NonceLength here, so Derive cannot return null.
        return (Derive(creator, nonce)!, nonce);
    }

    /// <summary>The room ID a nonce names, or null for the wrong length.</summary>
    public static SealedObjectId? Derive(UserId creator, ReadOnlySpan<byte> nonce)
    {
        // A nonce of the wrong length yields null rather than an exception, so a malformed root
        // entry can be rejected quietly.
        if (nonce.Length != NonceLength) return null;
        // The control key is read back from the nonce's tail, so a verifier needs only the creator
        // and the nonce.
        return FromOrigin(OriginOf(creator, nonce), new PublicKey(nonce[SaltLength..]));
    }

    /// <summary>OriginN, from the nonce and the creator identity beside it.</summary>
    public static byte[] OriginOf(UserId creator, ReadOnlySpan<byte> nonce)
    {
        ArgumentNullException.ThrowIfNull(creator);
        if (nonce.Length != NonceLength)
            throw new ArgumentException("Not a room nonce.", nameof(nonce));
        var body = RecordEncoding.NewWriter();
        body.WriteStartArray(2);
        body.WriteByteString(creator.Key.Bytes);
        // Only the salt enters OriginN; the key half is bound by the second hash in FromOrigin.
        body.WriteByteString(nonce[..SaltLength]);
        body.WriteEndArray();
        return SHA256.HashData(RecordEncoding.SigningInput(OriginDomain, body.Encode()));
    }

    /// <summary>The room ID for an origin and the root control key.</summary>
    public static SealedObjectId FromOrigin(ReadOnlySpan<byte> origin, PublicKey firstControl)
    {
        ArgumentNullException.ThrowIfNull(firstControl);
        var body = RecordEncoding.NewWriter();
        body.WriteStartArray(2);
        body.WriteByteString(origin);
        body.WriteByteString(firstControl.Bytes);
        body.WriteEndArray();
        // Distinct domain strings keep OriginN and the room id from colliding as hashes.
        return new SealedObjectId(SHA256.HashData(RecordEncoding.SigningInput(Domain, body.Encode())));
    }

    public static SealedObjectId Parse(string text) => new(Base32.Decode(text));

    public static bool TryParse(string text, out SealedObjectId? id)
    {
        id = null;
        // Trims whitespace and rejects any decoding that is not exactly 32 bytes, so no exception
        // escapes.
        if (text == null || !Base32.TryDecode(text.Trim(), out var bytes) || bytes.Length != Length)
            return false;
        id = new SealedObjectId(bytes);
        return true;
    }

    public override string ToString() => Base32.Encode(_bytes);

    public bool Equals(SealedObjectId? other) =>
        other != null && ((ReadOnlySpan<byte>)_bytes).SequenceEqual(other._bytes);

    public override bool Equals(object? obj) => Equals(obj as SealedObjectId);
    /// <summary>
    /// Uses the first four id bytes, which are hash output and spread evenly.
    /// </summary>
    public override int GetHashCode() => BitConverter.ToInt32(_bytes);

    public static bool operator ==(SealedObjectId? left, SealedObjectId? right) => Equals(left, right);
    public static bool operator !=(SealedObjectId? left, SealedObjectId? right) => !Equals(left, right);
}
