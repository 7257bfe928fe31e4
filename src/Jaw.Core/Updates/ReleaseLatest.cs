using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Updates;

/// <summary>
/// A fresh, signed assertion of which release a product's channel currently
/// points at.
/// </summary>
/// <remarks>
/// <para>
/// A manifest's signature proves a release is <em>genuine</em>. It says
/// nothing about whether it is still the <em>latest</em>; a short-lived
/// statement of the current state is what lets a publisher retract a bad
/// release.
/// </para>
/// <para>
/// It can also say a channel has <em>no</em> current build at all, which is
/// why it names a release explicitly.
/// </para>
/// </remarks>
public sealed record ReleaseLatest
{
    /// <summary>Domain separator for a latest-release statement.</summary>
    public const string Domain = "jaw/release-latest/v1";

    /// <summary>The product this assertion is about.</summary>
    public required string Product { get; init; }

    /// <summary>The release the channel points at. <c>0</c> means none at all.</summary>
    public required ulong Release { get; init; }

    /// <summary>When this was issued, as UTC Unix seconds.</summary>
    public required long IssuedAt { get; init; }

    /// <summary>
    /// When this stops being acceptable, as UTC Unix seconds. It must be
    /// rejected afterwards.
    /// </summary>
    public required long ExpiresAt { get; init; }

    /// <summary>The release key that signed it.</summary>
    public required PublicKey SigningKey { get; init; }

    /// <summary>The signature. Not part of the canonical payload.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>
    /// A copy carrying a signature. Refuses a draft whose key is not the
    /// signing key's, whose product is unknown, or that expires no later than
    /// it is issued.
    /// </summary>
    public static ReleaseLatest Sign(ReleaseLatest draft, SigningKeyPair releaseKey)
    {
        // Both arguments are checked before either is used, so a null fails with its parameter
        // name.
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(releaseKey);

        // A statement whose expiry is not after its issue time would be refused by ReleaseVerifier
        // anyway, so it is never signed; a Release of 0 is allowed so a channel can be retracted.
        if (draft.SigningKey != releaseKey.PublicKey
            || !ReleaseProducts.IsKnown(draft.Product)
            || draft.ExpiresAt <= draft.IssuedAt)
        {
            throw new ArgumentException("Bad latest-release statement.", nameof(draft));
        }

        // Unlike the manifest, no size check follows: the payload is five fixed fields, and Decode
        // applies no size limit of its own.
        return draft with
        {
            Signature = releaseKey.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())),
        };
    }

    /// <summary>Verifies the release key's own signature — a claim only.</summary>
    public bool VerifySignature()
    {
        // Like the manifest, the payload is re-encoded from the fields, so any field change after
        // signing makes this false.
        return SigningKeyPair.Verify(
            SigningKey,
            RecordEncoding.SigningInput(Domain, EncodePayload()),
            Signature);
    }

    /// <summary>Encodes the signed record.</summary>
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Decodes without verifying the signature. See <see cref="ReleaseManifest.Decode"/>.</summary>
    public static ReleaseLatest Decode(ReadOnlyMemory<byte> data)
    {
        // No size limit is applied here; inside a bundle, the bundle's own limit bounds the input.
        return ReleaseEncoding.Read(data, static (r, signature) =>
        {
            r.ReadStartArray();
            // Object-initializer assignments run in textual order, so the reads below consume
            // fields in the same order EncodePayload writes them.
            var latest = new ReleaseLatest
            {
                Product = r.ReadTextString(),
                Release = r.ReadUInt64(),
                IssuedAt = r.ReadInt64(),
                ExpiresAt = r.ReadInt64(),
                SigningKey = new PublicKey(r.ReadByteString()),
                Signature = signature,
            };
            r.ReadEndArray();
            return latest;
        });
    }

    private byte[] EncodePayload()
    {
        var w = RecordEncoding.NewWriter();
        // The five items are product, release, issue time, expiry and key; changing the count or
        // order changes every signature.
        w.WriteStartArray(5);
        w.WriteTextString(Product);
        w.WriteUInt64(Release);
        w.WriteInt64(IssuedAt);
        w.WriteInt64(ExpiresAt);
        w.WriteByteString(SigningKey.Bytes);
        w.WriteEndArray();
        return w.Encode();
    }
}
