using System;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Identity;

/// <summary>
/// A cryptographically logged transition from one <see cref="UserId"/> to a successor identity.
/// Both the outgoing and incoming Self keys have signed the same binding under distinct roles.
/// </summary>
public sealed record IdentitySuccession
{
    /// <summary>
    /// Passed to RecordEncoding.SigningInput to separate these bytes from other record types;
    /// changing it invalidates every existing succession.
    /// </summary>
    public const string Domain = "jaw/identity-succession/v1";

    /// <summary>Transition start Self.</summary>
    public required UserId OldId { get; init; }

    /// <summary>Transition target Self.</summary>
    public required UserId NewId { get; init; }

    /// <summary>Unix UTC seconds, protected by both signatures.</summary>
    public required long IssuedAt { get; init; }

    /// <summary>Signature under <see cref="OldId"/>.</summary>
    public byte[] OldSignature { get; init; } = [];

    /// <summary>Signature under <see cref="NewId"/>.</summary>
    public byte[] NewSignature { get; init; } = [];

    public static IdentitySuccession Create(SigningKeyPair oldKey, SigningKeyPair newKey, DateTimeOffset issuedAt)
    {
        ArgumentNullException.ThrowIfNull(oldKey);
        ArgumentNullException.ThrowIfNull(newKey);

        var succession = new IdentitySuccession
        {
            OldId = new UserId(oldKey.PublicKey),
            NewId = new UserId(newKey.PublicKey),
            IssuedAt = issuedAt.ToUnixTimeSeconds(),
        };

        // Both signatures are taken over the unsigned record, so they cover only the ids and
        // IssuedAt.
        return succession with
        {
            OldSignature = oldKey.Sign(succession.SigningInput("old")),
            NewSignature = newKey.Sign(succession.SigningInput("new")),
        };
    }

    public bool Verify() =>
        OldId != NewId &&
        SigningKeyPair.Verify(OldId.Key, SigningInput("old"), OldSignature) &&
        SigningKeyPair.Verify(NewId.Key, SigningInput("new"), NewSignature);

    private byte[] SigningInput(string role)
    {
        var writer = RecordEncoding.NewWriter();
        // Fixed four-element array of role, old key, new key and IssuedAt; every field the two
        // signatures protect must be written here, in this order, or signatures made earlier stop
        // verifying.
        writer.WriteStartArray(4);
        // The role string makes the old and new signing inputs differ, so a signature made for one
        // role cannot be replayed as the other.
        writer.WriteTextString(role);
        writer.WriteByteString(OldId.Key.Bytes);
        writer.WriteByteString(NewId.Key.Bytes);
        writer.WriteInt64(IssuedAt);
        writer.WriteEndArray();
        return RecordEncoding.SigningInput(Domain, writer.Encode());
    }
}
