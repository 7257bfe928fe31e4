/*
 * Builds, signs, encodes and checks a node's profile record in two formats. v1 is a fixed
 * six-element CBOR array, rebuilt from the properties each time it is signed or sent. v2 is an
 * integer-keyed CBOR map whose exact signed bytes are kept in _payload. Create trims and validates
 * the input, encodes the chosen format and signs it under the matching domain string. Decode picks
 * the format from the first CBOR item and returns an unverified record; VerifySignature then
 * checks the signature and, for v2, that the properties still match the signed bytes.
 */
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Profiles;

/// <summary>
/// A node's profile, signed by the node key: a name, a one-line description, a picture and,
/// in v2 records, optional forwarder details. Records with a higher sequence number replace
/// older ones.
/// </summary>
public sealed record NodeProfile : Records.ISignedRecord<NodeId>
{
	/// <summary>The old signed prefix, for existing profile records.</summary>
	public const string DomainV1 = "jaw/node-profile/v1";
	public const string DomainV2 = "jaw/node-profile/v2";
	public const string Domain = DomainV1;
	public const int CurrentVersion = 2;

	/// <summary>The maximum length of a node name, in characters.</summary>
	public const int MaxNameLength = 48;

	/// <summary>The maximum length of a node description, in characters.</summary>
	public const int MaxDescriptionLength = 200;

	/// <summary>The maximum encoded size of a profile record in the old format.</summary>
	public const int MaxEncodedLength = 1024;

	/// <summary>The maximum encoded size of a profile record in the v2 format.</summary>
	public const int MaxEncodedLengthV2 = 2048;

	private const int KeyId = 1;
	private const int KeyName = 2;
	private const int KeyDescription = 3;
	private const int KeyPicture = 4;
	private const int KeySequence = 5;
	private const int KeyIssuedAt = 6;
	private const int KeyForwarder = 7;

	/// <summary>
	/// This is 128 bytes below MaxEncodedLengthV2, the size Decode accepts for a whole encoded
	/// record. Create refuses any larger v2 payload.
	/// </summary>
	private const int MaxPayloadLengthV2 = 1920;

	/// <summary>
	/// Holds the exact signed v2 bytes. It is set only by Create and DecodeV2, and stays empty for
	/// v1 records and for records built with an object initializer.
	/// </summary>
	private byte[] _payload = [];

	public required NodeId Id { get; init; }

	/// <summary>
	/// Defaults to 2. DecodeV1 sets 1, and DecodeV2 always sets CurrentVersion.
	/// </summary>
	public int Version { get; init; } = CurrentVersion;

	public string Name { get; init; } = "";

	public string Description { get; init; } = "";

	public PictureRef? Picture { get; init; }

	public ForwarderInfo? Forwarder { get; init; }

	public required ulong Sequence { get; init; }

	public required long IssuedAt { get; init; }

	public byte[] Signature { get; init; } = [];

	/// <summary>Creates a signed node profile. The sequence number must increase on refresh.</summary>
	public static NodeProfile Create(
		SigningKeyPair nodeKey,
		string name,
		string description,
		PictureRef? picture,
		ulong sequence,
		DateTimeOffset issuedAt,
		ForwarderInfo? forwarder = null,
		int version = CurrentVersion)
	{
		ArgumentNullException.ThrowIfNull(nodeKey);
		ArgumentNullException.ThrowIfNull(name);
		ArgumentNullException.ThrowIfNull(description);
		if (version is not (1 or 2))
		{
			throw new ArgumentOutOfRangeException(nameof(version), "Node profiles are version 1 or 2.");
		}
		// The v1 array has no slot for forwarder details, so they are refused rather than silently
		// dropped.
		if (version == 1 && forwarder != null)
		{
			throw new ArgumentException("Only v2 profiles carry forwarder details.", nameof(forwarder));
		}
		var unsigned = new NodeProfile
		{
			Id = new NodeId(nodeKey.PublicKey),
			Version = version,
			Name = name.Trim(),
			Description = description.Trim(),
			Picture = picture,
			Forwarder = forwarder,
			Sequence = sequence,
			IssuedAt = issuedAt.ToUnixTimeSeconds(),
		};
		// The check runs on the trimmed name and description, so surrounding whitespace does not
		// count towards the 48- and 200-character limits.
		if (!unsigned.IsWithinLimits())
		{
			throw new ArgumentException(
				$"Node names are at most {MaxNameLength} characters and descriptions {MaxDescriptionLength}, each on one line.",
				nameof(name));
		}
		if (version == 1)
		{
			// v1 keeps no payload; VerifySignature and Encode rebuild the same bytes from the
			// properties.
			return unsigned with { Signature = nodeKey.Sign(Records.RecordEncoding.SigningInput(DomainV1, unsigned.EncodeV1Payload())) };
		}
		byte[] payload = unsigned.EncodeV2Payload();
		if (payload.Length > MaxPayloadLengthV2)
		{
			throw new ArgumentException("The profile is too large.", nameof(description));
		}
		// The payload is stored next to the signature, so later checks and encodings use the exact
		// signed bytes rather than a fresh encoding.
		return unsigned with
		{
			_payload = payload,
			Signature = nodeKey.Sign(Records.RecordEncoding.SigningInput(DomainV2, payload)),
		};
	}

	/// <summary>This profile with a higher sequence number and a fresh signature, e.g. after a change.</summary>
	public NodeProfile Refresh(SigningKeyPair nodeKey, DateTimeOffset now) =>
		Create(nodeKey, Name, Description, Picture, Math.Max(Sequence + 1, (ulong)now.ToUnixTimeMilliseconds()), now, Forwarder, CurrentVersion);

	/// <summary>True if the signature is valid for the id and the record is within its size limits.</summary>
	public bool VerifySignature()
	{
		if (!IsWithinLimits()) { return false; }
		if (Version == 1)
		{
			return SigningKeyPair.Verify(Id.Key, Records.RecordEncoding.SigningInput(DomainV1, EncodeV1Payload()), Signature);
		}
		// A v2 record with no stored bytes, such as one built directly with an initializer, cannot
		// be checked and fails.
		if (_payload.Length == 0) { return false; }
		if (!SigningKeyPair.Verify(Id.Key, Records.RecordEncoding.SigningInput(DomainV2, _payload), Signature))
		{
			return false;
		}
		try
		{
			// A with-expression copies _payload, so a copy with changed properties would still
			// carry the old signed bytes. Decoding those bytes and comparing every field rejects
			// such a copy.
			NodeProfile decoded = DecodeV2(_payload, Signature);
			return decoded.Id == Id && decoded.Name == Name && decoded.Description == Description &&
				Equals(decoded.Picture, Picture) && Equals(decoded.Forwarder, Forwarder) &&
				decoded.Sequence == Sequence && decoded.IssuedAt == IssuedAt;
		}
		catch (FormatException) { return false; }
	}

	/// <summary>The profile as a signed envelope, for publishing.</summary>
	public byte[] Encode() => Records.RecordEncoding.Envelope(
		Version == 1 ? EncodeV1Payload() : _payload, Signature);

	/// <summary>Reads a profile from its encoding. The signature is not checked.</summary>
	public static NodeProfile Decode(ReadOnlyMemory<byte> data)
	{
		// The size is checked against the larger v2 limit first. A v1 array must also fit within
		// 1024 bytes, so a 1500-byte array is rejected as an unknown format, while a 1500-byte map
		// is read as v2.
		if (data.Length > MaxEncodedLengthV2)
		{
			throw new FormatException("Node profile too large.");
		}
		try
		{
			(byte[] payload, byte[] signature) = Records.RecordEncoding.OpenEnvelope(data);
			// Peeks at the payload's first CBOR item to choose the format without consuming it.
			// This reader is then discarded, and the chosen decoder opens its own.
			return Records.RecordEncoding.NewReader(payload).PeekState() switch
			{
				CborReaderState.StartArray when data.Length <= MaxEncodedLength => DecodeV1(payload, signature),
				CborReaderState.StartMap => DecodeV2(payload, signature),
				_ => throw new FormatException("Unknown node profile format."),
			};
		}
		catch (Exception exception) when (exception is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
		{
			// Reader and constructor errors all become FormatException, the type
			// NodeProfileList.Decode catches in order to skip a bad record.
			throw new FormatException("Malformed node profile.", exception);
		}
	}

	/// <summary>
	/// Reads the six fields in fixed order. A missing, extra or mistyped element makes the reader
	/// throw, and Decode wraps that error.
	/// </summary>
	private static NodeProfile DecodeV1(byte[] payload, byte[] signature)
	{
		CborReader reader = Records.RecordEncoding.NewReader(payload);
		reader.ReadStartArray();
		var id = new NodeId(new PublicKey(reader.ReadByteString()));
		string name = reader.ReadTextString();
		string description = reader.ReadTextString();
		PictureRef? picture = PictureRef.ReadOptional(reader);
		ulong sequence = reader.ReadUInt64();
		long issuedAt = reader.ReadInt64();
		reader.ReadEndArray();
		return new NodeProfile
		{
			Id = id,
			Version = 1,
			Name = name,
			Description = description,
			Picture = picture,
			Sequence = sequence,
			IssuedAt = issuedAt,
			Signature = signature,
		};
	}

	private static NodeProfile DecodeV2(byte[] payload, byte[] signature)
	{
		try
		{
			CborReader reader = Records.RecordEncoding.NewReader(payload);
			// The loop needs a definite entry count. An indefinite-length map yields null and is
			// refused.
			int entries = reader.ReadStartMap() ?? throw new FormatException("Indefinite-length maps are not allowed.");
			NodeId? id = null;
			ulong? sequence = null;
			long? issuedAt = null;
			// Name and description default to empty because EncodeV2Payload omits them when they
			// are empty.
			string name = "";
			string description = "";
			PictureRef? picture = null;
			ForwarderInfo? forwarder = null;
			for (int entry = 0; entry < entries; entry++)
			{
				if (reader.PeekState() != CborReaderState.UnsignedInteger)
				{
					throw new FormatException("Node profile keys are unsigned integers.");
				}
				// Unknown keys are skipped, and a repeated key keeps its last value.
				switch (reader.ReadUInt64())
				{
					case KeyId: id = new NodeId(new PublicKey(reader.ReadByteString())); break;
					case KeyName: name = reader.ReadTextString(); break;
					case KeyDescription: description = reader.ReadTextString(); break;
					case KeyPicture: picture = PictureRef.ReadOptional(reader); break;
					case KeySequence: sequence = reader.ReadUInt64(); break;
					case KeyIssuedAt: issuedAt = reader.ReadInt64(); break;
					case KeyForwarder: forwarder = ForwarderInfo.Read(reader); break;
					default: reader.SkipValue(); break;
				}
			}
			reader.ReadEndMap();
			// Bytes after the map would be covered by the signature yet ignored, so they are
			// rejected.
			if (reader.BytesRemaining != 0)
			{
				throw new FormatException("Trailing bytes after the node profile.");
			}
			return new NodeProfile
			{
				Id = id ?? throw new FormatException("Node profile has no id."),
				Version = CurrentVersion,
				Name = name,
				Description = description,
				Picture = picture,
				Forwarder = forwarder,
				Sequence = sequence ?? throw new FormatException("Node profile has no sequence."),
				IssuedAt = issuedAt ?? throw new FormatException("Node profile has no time."),
				Signature = signature,
				_payload = payload,
			};
		}
		catch (Exception exception) when (exception is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
		{
			throw new FormatException("Malformed node profile.", exception);
		}
	}

	/// <summary>
	/// Used both before signing and before verifying, so a record that is over the limits never
	/// verifies.
	/// </summary>
	private bool IsWithinLimits() =>
		UserProfile.IsPlainLine(Name, MaxNameLength) &&
		UserProfile.IsPlainLine(Description, MaxDescriptionLength);

	/// <summary>
	/// This field order is both what DecodeV1 reads and what a v1 signature covers, so changing it
	/// would break existing signatures.
	/// </summary>
	private byte[] EncodeV1Payload()
	{
		var writer = Records.RecordEncoding.NewWriter();
		writer.WriteStartArray(6);
		writer.WriteByteString(Id.Key.Bytes);
		writer.WriteTextString(Name);
		writer.WriteTextString(Description);
		PictureRef.WriteOptional(writer, Picture);
		writer.WriteUInt64(Sequence);
		writer.WriteInt64(IssuedAt);
		writer.WriteEndArray();
		return writer.Encode();
	}

	private byte[] EncodeV2Payload()
	{
		var writer = Records.RecordEncoding.NewWriter();
		// The map header needs the exact entry count up front: 3 for id, sequence and time, plus
		// one for each present optional field. For example, a name and a forwarder with no
		// description or picture gives 5.
		int fieldCount = 3 + (Name.Length > 0 ? 1 : 0) + (Description.Length > 0 ? 1 : 0) +
			(Picture != null ? 1 : 0) + (Forwarder != null ? 1 : 0);
		writer.WriteStartMap(fieldCount);
		writer.WriteUInt64(KeyId);
		writer.WriteByteString(Id.Key.Bytes);
		if (Name.Length > 0)
		{
			writer.WriteUInt64(KeyName);
			writer.WriteTextString(Name);
		}
		if (Description.Length > 0)
		{
			writer.WriteUInt64(KeyDescription);
			writer.WriteTextString(Description);
		}
		if (Picture != null)
		{
			writer.WriteUInt64(KeyPicture);
			PictureRef.WriteOptional(writer, Picture);
		}
		// Keys are written in ascending order from 1 to 7, so sequence and time come after the
		// optional name, description and picture.
		writer.WriteUInt64(KeySequence);
		writer.WriteUInt64(Sequence);
		writer.WriteUInt64(KeyIssuedAt);
		writer.WriteInt64(IssuedAt);
		if (Forwarder != null)
		{
			writer.WriteUInt64(KeyForwarder);
			Forwarder.Write(writer);
		}
		writer.WriteEndMap();
		return writer.Encode();
	}
}
