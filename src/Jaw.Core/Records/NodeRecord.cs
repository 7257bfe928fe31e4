using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Core.Records;

/// <summary>
/// Where a node can be reached and its current freshness sequence. The record is
/// signed; the endpoints are unverified claims until connecting validates the peer's
/// identity (the peer proves it holds the signing key).
/// </summary>
/// <remarks>
/// Unreachable endpoints age out by freshness; there is no separate liveness mechanism
/// in the directory itself.
/// </remarks>
public sealed record NodeRecord : ISignedRecord<NodeId>
{
    public const string Domain = "jaw/node-record/v1";
    public const int MaxEndpoints = 8;
    public const int MaxEndpointLength = 256;

    public required NodeId Id { get; init; }

    /// <summary>
    /// One record per node, bounded like UserRecord's home list. Without the bound the
    /// directory — admitting any validly signed record — would hold unbounded endpoint
    /// sets per node.
    /// </summary>
    public required IReadOnlyList<string> Endpoints { get; init; }

    public required ulong Sequence { get; init; }

    /// <summary>Unix seconds.</summary>
    public required long IssuedAt { get; init; }

    public byte[] Signature { get; init; } = [];

    public static NodeRecord Create(
        SigningKeyPair nodeKey,
        IReadOnlyList<string> endpoints,
        ulong sequence,
        DateTimeOffset issuedAt)
    {
        ArgumentNullException.ThrowIfNull(nodeKey);
        ArgumentNullException.ThrowIfNull(endpoints);
        // These bounds match the ones Decode enforces, so a record this method creates can always
        // be decoded again.
        if (endpoints.Count > MaxEndpoints || endpoints.Any(e => e.Length > MaxEndpointLength))
        {
            throw new ArgumentException(
                $"At most {MaxEndpoints} endpoints of {MaxEndpointLength} characters.",
                nameof(endpoints));
        }

        // The unsigned copy exists only to produce the payload; the signature covers every field
        // except itself.
        var unsigned = new NodeRecord
        {
            Id = new NodeId(nodeKey.PublicKey),
            Endpoints = endpoints,
            Sequence = sequence,
            IssuedAt = issuedAt.ToUnixTimeSeconds(),
        };
        // Because the record is immutable, the signed copy carries exactly the fields that were
        // signed.
        return unsigned with
        {
            Signature = nodeKey.Sign(RecordEncoding.SigningInput(Domain, unsigned.EncodePayload())),
        };
    }

    /// <summary>
    /// The signature is checked against the key inside Id, so a valid record can only claim the
    /// identity of the key that signed it.
    /// </summary>
    public bool VerifySignature()
        => SigningKeyPair.Verify(Id.Key, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static NodeRecord Decode(ReadOnlyMemory<byte> data)
    {
        // Size limits are enforced while reading, before allocation, so a hostile count cannot
        // force a large array.
        var (payload, signature) = RecordEncoding.OpenEnvelope(data);
        var reader = RecordEncoding.NewReader(payload);
        reader.ReadStartArray();
        var id = new NodeId(new PublicKey(reader.ReadByteString()));
        var endpointCount = RecordEncoding.ReadArrayLength(reader);
        // A count above the limit is rejected before the array is sized, which bounds memory by
        // MaxEndpoints.
        if (endpointCount > MaxEndpoints)
        {
            throw new FormatException("Too many endpoints.");
        }

        var endpoints = new string[endpointCount];
        for (var i = 0; i < endpoints.Length; i++)
        {
            endpoints[i] = reader.ReadTextString();
            if (endpoints[i].Length > MaxEndpointLength)
            {
                throw new FormatException("Endpoint too long.");
            }
        }
        reader.ReadEndArray();
        var sequence = reader.ReadUInt64();
        var issuedAt = reader.ReadInt64();
        // Closes the outer four-element array; any extra trailing field makes the canonical reader
        // throw.
        reader.ReadEndArray();

        return new NodeRecord
        {
            Id = id,
            Endpoints = endpoints,
            Sequence = sequence,
            IssuedAt = issuedAt,
            Signature = signature,
        };
    }

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // The field order here is the signed layout: Decode must read id, endpoints, sequence,
        // issuedAt in exactly this order.
        writer.WriteStartArray(4);
        writer.WriteByteString(Id.Key.Bytes);
        writer.WriteStartArray(Endpoints.Count);
        foreach (var endpoint in Endpoints)
        {
            writer.WriteTextString(endpoint);
        }
        writer.WriteEndArray();
        writer.WriteUInt64(Sequence);
        writer.WriteInt64(IssuedAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
