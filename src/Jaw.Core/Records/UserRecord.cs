using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Core.Records;

/// <summary>
/// A user's identity document, signed by the user's identity key: a display name and
/// the home nodes where the user can be reached, with a freshness sequence.
///
/// HomeNodes names the exact NODES the user's home mesh consists of, so a reader can
/// tell a genuine home node from any other node presenting itself for the user.
/// </summary>
public sealed record UserRecord : ISignedRecord<UserId>
{
    public const string Domain = "jaw/user-record/v1";
    public const int MaxDisplayNameLength = 64;
    public const int MaxHomeNodes = 8;

    public required UserId Id { get; init; }
    public required string DisplayName { get; init; }

    /// <summary>
    /// Unverified claim until a home node proves its identity. Deliberately bounded and
    /// fixed-order, so the signed encoding stays small and byte-stable.
    /// </summary>
    public required IReadOnlyList<NodeId> HomeNodes { get; init; }
    public required ulong Sequence { get; init; }
    public required long IssuedAt { get; init; }
    public byte[] Signature { get; init; } = [];

    public static UserRecord Create(
        SigningKeyPair identityKey,
        string displayName,
        IReadOnlyList<NodeId> homeNodes,
        ulong sequence,
        DateTimeOffset issuedAt)
    {
        ArgumentNullException.ThrowIfNull(identityKey);
        ArgumentNullException.ThrowIfNull(displayName);
        // Display names are counted in UTF-16 characters, not bytes, and VerifySignature enforces
        // the same limit on received records.
        if (displayName.Length > MaxDisplayNameLength)
        {
            throw new ArgumentException($"Display names are at most {MaxDisplayNameLength} characters.", nameof(displayName));
        }
        ArgumentNullException.ThrowIfNull(homeNodes);
        // The home-node bound matches the one in Decode, so every record this creates can be
        // decoded again.
        if (homeNodes.Count > MaxHomeNodes)
        {
            throw new ArgumentException($"At most {MaxHomeNodes} home nodes.", nameof(homeNodes));
        }

        var unsigned = new UserRecord
        {
            Id = new UserId(identityKey.PublicKey),
            DisplayName = displayName,
            HomeNodes = homeNodes,
            Sequence = sequence,
            IssuedAt = issuedAt.ToUnixTimeSeconds(),
        };
        // The signature covers the encoded payload of the unsigned copy, including the order of
        // HomeNodes.
        return unsigned with
        {
            Signature = identityKey.Sign(RecordEncoding.SigningInput(Domain, unsigned.EncodePayload())),
        };
    }

    /// <summary>
    /// The length check runs first because Decode does not bound the display name, so an oversized
    /// one is rejected before the signature is checked.
    /// </summary>
    public bool VerifySignature()
        => DisplayName.Length <= MaxDisplayNameLength
            && SigningKeyPair.Verify(Id.Key, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static UserRecord Decode(ReadOnlyMemory<byte> data)
    {
        var (payload, signature) = RecordEncoding.OpenEnvelope(data);
        var reader = RecordEncoding.NewReader(payload);
        string displayName;
        reader.ReadStartArray();
        var id = new UserId(new PublicKey(reader.ReadByteString()));
        // No length limit is applied here; the limit is enforced only when the record is verified.
        displayName = reader.ReadTextString();
        var homeCount = RecordEncoding.ReadArrayLength(reader);
        // Rejected before sizing the array, which keeps allocation bounded by MaxHomeNodes.
        if (homeCount > MaxHomeNodes)
        {
            throw new FormatException("Too many home nodes.");
        }

        var homeNodes = new NodeId[homeCount];
        for (var i = 0; i < homeNodes.Length; i++)
        {
            homeNodes[i] = new NodeId(new PublicKey(reader.ReadByteString()));
        }
        reader.ReadEndArray();
        var sequence = reader.ReadUInt64();
        var issuedAt = reader.ReadInt64();
        reader.ReadEndArray();

        return new UserRecord
        {
            Id = id,
            DisplayName = displayName,
            HomeNodes = homeNodes,
            Sequence = sequence,
            IssuedAt = issuedAt,
            Signature = signature,
        };
    }

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // The field order here is the signed layout: Decode must read id, name, homes, sequence,
        // issuedAt in exactly this order.
        writer.WriteStartArray(5);
        writer.WriteByteString(Id.Key.Bytes);
        writer.WriteTextString(DisplayName);
        writer.WriteStartArray(HomeNodes.Count);
        foreach (var node in HomeNodes)
        {
            writer.WriteByteString(node.Key.Bytes);
        }
        writer.WriteEndArray();
        writer.WriteUInt64(Sequence);
        writer.WriteInt64(IssuedAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
