/*
 * Stores a node's forwarder settings and converts them to and from a CBOR map keyed by the
 * integers 1 to 4. Write emits all four entries and rejects a key that is not 32 bytes. Read
 * accepts the entries in any order and skips unknown keys, but requires all four known ones and a
 * 32-byte key.
 */
using System.Formats.Cbor;

namespace Jaw.Core.Profiles;

/// <summary>Forwarder details a node declares: whether it forwards, its encryption key and the key's expiry, and a request rate limit.</summary>
public sealed record ForwarderInfo(bool On, byte[] EncryptionKey, long KeyExpiresAt, uint MaxRequestsPerMinute)
{
	public const int KeyLength = 32;
	private const int KeyOn = 1;
	private const int KeyEncryptionKey = 2;
	private const int KeyExpires = 3;
	private const int KeyMaxRequests = 4;
	/// <summary>
	/// Compares the key bytes by content, because the generated record equality would compare array
	/// references and treat two decoded copies of the same key as different.
	/// </summary>
	public bool Equals(ForwarderInfo? other) => other is not null && On == other.On &&
		KeyExpiresAt == other.KeyExpiresAt && MaxRequestsPerMinute == other.MaxRequestsPerMinute &&
		EncryptionKey.AsSpan().SequenceEqual(other.EncryptionKey);
	/// <summary>
	/// Hashes only the key's length, not its bytes. Equal keys always have equal lengths, so this
	/// stays consistent with Equals.
	/// </summary>
	public override int GetHashCode() => HashCode.Combine(On, KeyExpiresAt, MaxRequestsPerMinute, EncryptionKey.Length);
	internal void Write(CborWriter w)
	{
		if (EncryptionKey.Length != KeyLength) { throw new ArgumentException($"Forwarder keys are {KeyLength} bytes.", nameof(w)); }
		w.WriteStartMap(4);
		w.WriteUInt64(KeyOn);
		w.WriteBoolean(On);
		w.WriteUInt64(KeyEncryptionKey);
		w.WriteByteString(EncryptionKey);
		w.WriteUInt64(KeyExpires);
		w.WriteInt64(KeyExpiresAt);
		w.WriteUInt64(KeyMaxRequests);
		w.WriteUInt32(MaxRequestsPerMinute);
		w.WriteEndMap();
	}
	internal static ForwarderInfo Read(CborReader r)
	{
		int entries = r.ReadStartMap() ?? throw new FormatException("Indefinite-length maps are not allowed.");
		bool? on = null; byte[]? key = null; long? expires = null; uint? maxRequests = null;
		for (int i = 0; i < entries; i++)
		{
			if (r.PeekState() != CborReaderState.UnsignedInteger) { throw new FormatException("Forwarder keys are unsigned integers."); }
			// A repeated key overwrites the earlier value. A value of the wrong CBOR type makes
			// the reader throw, and DecodeV2 in NodeProfile turns that into a FormatException.
			switch (r.ReadUInt64()) { case KeyOn: on = r.ReadBoolean(); break; case KeyEncryptionKey: key = r.ReadByteString(); break; case KeyExpires: expires = r.ReadInt64(); break; case KeyMaxRequests: maxRequests = r.ReadUInt32(); break; default: r.SkipValue(); break; }
		}
		r.ReadEndMap();
		if (!on.HasValue || key is null || !expires.HasValue || !maxRequests.HasValue) { throw new FormatException("Forwarder details are incomplete."); }
		if (key.Length != KeyLength) { throw new FormatException($"Forwarder keys are {KeyLength} bytes."); }
		return new ForwarderInfo(on.Value, key, expires.Value, maxRequests.Value);
	}
}
