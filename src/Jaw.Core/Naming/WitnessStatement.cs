using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Naming;

/// <summary>
/// A node's signed account of which identity it saw holding a handle key, and when. The log it keeps is what makes
/// title-theft expensive: you must win the race it witnessed, and the contest is timestamped and self-proving.
/// </summary>
public sealed record WitnessStatement
{
    /// <summary>Signature domain for witness statements.</summary>
    public const string Domain = "jaw/handle-witness/v1";

    /// <summary>The witnessing node (separate from the author: you witness other people too).</summary>
    public required NodeId Witness { get; init; } = null!;

    /// <summary>The key the claim landed on.</summary>
    public required string HandleKey { get; init; }

    /// <summary>The author the node saw holding it.</summary>
    public required UserId Claimant { get; init; }

    /// <summary>When the node first saw it held, unix ms: this is the ordering.</summary>
    public required long FirstSeenAt { get; init; }

    /// <summary>Which name space this speaks in: the global <see cref="NameFamily.Handles">handle claim</see> (the default) or a group's local name.</summary>
    public NameFamily Family { get; init; } = NameFamily.Handles;

    /// <summary>The signature, by the witnessing node.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Creates and signs a statement.</summary>
    public static WitnessStatement Create(SigningKeyPair nodeKey, string handleKey, UserId claimant,
        DateTimeOffset firstSeenAt, NameFamily family = null)
    {
        ArgumentNullException.ThrowIfNull(nodeKey);
        ArgumentNullException.ThrowIfNull(handleKey);

        // The resolved family is used both for signing and for the record, so
        // Family.StatementDomain always matches the domain that was signed.
        var resolvedFamily = family ?? NameFamily.Handles;
        var unsigned = new WitnessStatement
        {
            Witness = new NodeId(nodeKey.PublicKey), HandleKey = handleKey, Claimant = claimant, FirstSeenAt = firstSeenAt.ToUnixTimeMilliseconds(),
            Family = resolvedFamily,
        };
        // Records are immutable, so the signature is attached with a copy; the unsigned copy
        // carries the same fields that were signed.
        return unsigned with { Signature = nodeKey.Sign(RecordEncoding.SigningInput(resolvedFamily.StatementDomain, unsigned.EncodePayload())) };
    }

    /// <summary>Checks the signature. No network.</summary>
    public bool VerifySignature() =>
        HandleKey.Length is > 0 and <= 64 &&
        SigningKeyPair.Verify(Witness.Key, RecordEncoding.SigningInput(Family.StatementDomain, EncodePayload()), Signature);

    /// <summary>Encodes to a signed envelope.</summary>
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Decodes a witness statement envelope, signature unchecked.</summary>
    public static WitnessStatement Decode(ReadOnlyMemory<byte> data) => Decode(data, NameFamily.Handles);

    /// <summary>Decodes a witness statement envelope in a name space, signature unchecked.</summary>
    public static WitnessStatement Decode(ReadOnlyMemory<byte> data, NameFamily family)
    {
        var (payload, signature) = RecordEncoding.OpenEnvelope(data);
        var r = RecordEncoding.NewReader(payload);
        r.ReadStartArray();
        // The family is supplied by the caller, not read from the wire, and the signature is left
        // unchecked; call VerifySignature before relying on the statement.
        var statement = new WitnessStatement
        {
            Witness = new NodeId(new PublicKey(r.ReadByteString())),
            HandleKey = r.ReadTextString(),
            Claimant = new UserId(new PublicKey(r.ReadByteString())),
            FirstSeenAt = r.ReadInt64(),
            Family = family,
            Signature = signature,
        };
        r.ReadEndArray();
        return statement;
    }

    /// <summary>
    /// Family is not encoded; it is bound only through the signing domain.
    /// </summary>
    private byte[] EncodePayload()
    {
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(4);
        w.WriteByteString(Witness.Key.Bytes);
        w.WriteTextString(HandleKey);
        w.WriteByteString(Claimant.Key.Bytes);
        w.WriteInt64(FirstSeenAt);
        w.WriteEndArray();
        return w.Encode();
    }
}
