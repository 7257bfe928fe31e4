using System.Formats.Cbor;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Profiles;

/// <summary>
/// Node profile lists: a CBOR array of signed profile records, each written as a byte string.
/// </summary>
public static class NodeProfileList
{
	/// <summary>The maximum number of profiles in a record list.</summary>
	public const int MaxProfiles = 1000;

	/// <summary>The maximum encoded size of a profile list.</summary>
	public const int MaxEncodedLength = 2048016;

	/// <summary>Profiles in the order given. If more than 1000 are supplied, only the first 1000 are kept.</summary>
	public static byte[] Encode(IEnumerable<NodeProfile> profiles)
	{
		ArgumentNullException.ThrowIfNull(profiles);
		// Only the first 1000 profiles are encoded, so the list never exceeds what Decode accepts.
		var encoded = profiles.Take(MaxProfiles).Select(p => p.Encode()).ToList();
		var writer = RecordEncoding.NewWriter();
		writer.WriteStartArray(encoded.Count);
		foreach (byte[] record in encoded)
		{
			writer.WriteByteString(record);
		}
		writer.WriteEndArray();
		return writer.Encode();
	}

	/// <summary>
	/// Decodes the profiles in a list, at most one per node in the list: the newest signed
	/// profile for each. Any profile whose signature does not verify is dropped, rather than
	/// failing the whole list.
	/// </summary>
	public static IReadOnlyDictionary<NodeId, NodeProfile> Decode(ReadOnlyMemory<byte> data)
	{
		// The 2048016-byte limit allows 1000 records of at most 2048 bytes, plus 16 bytes for the
		// array and byte-string headers.
		if (data.Length > MaxEncodedLength)
		{
			throw new FormatException("Node profile list too long.");
		}
		try
		{
			CborReader reader = RecordEncoding.NewReader(data);
			int count = RecordEncoding.ReadArrayLength(reader);
			if (count > MaxProfiles)
			{
				throw new FormatException("Too many node profiles.");
			}
			var profiles = new Dictionary<NodeId, NodeProfile>();
			for (int index = 0; index < count; index++)
			{
				// Each record is its own byte string, so a malformed record inside can be skipped
				// without losing track of the list.
				byte[] item = reader.ReadByteString();
				NodeProfile profile;
				// An undecodable record is dropped rather than failing the whole list.
				try { profile = NodeProfile.Decode(item); }
				catch (FormatException) { continue; }
				if (!profile.VerifySignature())
				{
					continue;
				}
				// The sequence must be strictly greater, so among equal sequence numbers for one
				// node the first valid record is kept.
				if (!profiles.TryGetValue(profile.Id, out NodeProfile? existing) || profile.Sequence > existing.Sequence)
				{
					profiles[profile.Id] = profile;
				}
			}
			reader.ReadEndArray();
			return profiles;
		}
		catch (Exception exception) when (exception is CborContentException or InvalidOperationException or OverflowException)
		{
			// Only a broken outer structure fails the whole list; an entry that is not a byte
			// string counts as broken.
			throw new FormatException("Malformed node profile list.", exception);
		}
	}
}
