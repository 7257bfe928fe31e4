using System.Security.Cryptography;
using Jaw.Core.Encoding;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>A room's id: 32 bytes, derived from its creator's key and a random nonce, and shown as
/// Base32.</summary>
public sealed class RoomId : IEquatable<RoomId>
{
    public const int Length = 32;
    public const string Domain = "jaw/room-id/v1";
    public const int NonceLength = 16;

    private readonly byte[] _bytes;

    public RoomId(ReadOnlySpan<byte> bytes)
    {
        if (bytes.Length != Length) throw new ArgumentException($"Room ids are {Length} bytes.", nameof(bytes));
        // Copied, so a caller who reuses or clears its buffer afterwards can't change this id.
        _bytes = bytes.ToArray();
    }

    public ReadOnlySpan<byte> Bytes => _bytes;

    /// <summary>The hash of the creator's key and the nonce under this type's signing domain, so the same
    /// creator never gets the same id twice for different nonces.</summary>
    public static RoomId Derive(UserId creator, ReadOnlySpan<byte> nonce)
    {
        ArgumentNullException.ThrowIfNull(creator);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(creator.Key.Bytes);
        w.WriteByteString(nonce);
        w.WriteEndArray();
        // The nonce's length isn't checked here; any length hashes to a valid 32-byte id, but
        // NonceLength is the size meant for it.
        return new RoomId(SHA256.HashData(RecordEncoding.SigningInput(Domain, w.Encode())));
    }

    public static RoomId Parse(string text) => new(Base32.Decode(text));

    public static bool TryParse(string? text, out RoomId? id)
    {
        id = null;
        // Trims before decoding, unlike Parse, and returns false on a wrong length instead of
        // letting the constructor throw.
        if (text == null || !Base32.TryDecode(text.Trim(), out var bytes) || bytes.Length != Length) return false;
        id = new RoomId(bytes);
        return true;
    }

    public override string ToString() => Base32.Encode(_bytes);

    public bool Equals(RoomId? other) => other is not null && _bytes.AsSpan().SequenceEqual(other._bytes);

    public override bool Equals(object? obj) => Equals(obj as RoomId);

    /// <summary>
    /// The first four bytes are enough for a hash code because the id is itself a SHA-256 output;
    /// the constructor guarantees at least four.
    /// </summary>
    public override int GetHashCode() => BitConverter.ToInt32(_bytes, 0);

    /// <summary>
    /// Goes through object.Equals, so two nulls are equal and one null is not, without a cast back
    /// to RoomId.
    /// </summary>
    public static bool operator ==(RoomId? left, RoomId? right) => Equals(left, right);

    public static bool operator !=(RoomId? left, RoomId? right) => !Equals(left, right);
}
