using System.Formats.Cbor;
using System.Linq;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Updates;

/// <summary>
/// A root key's signed attestation of a release signing key, with a sequence number, a validity window
/// and a list of revoked keys.
/// </summary>
public sealed record ReleaseKeyCertificate
{
    public const string Domain = "jaw/release-key-cert/v1";

    /// <summary>Defensive cap — decoding refuses an unbounded revocation list.</summary>
    public const int MaxRevoked = 32;

    public required PublicKey ReleaseKey { init; get; }

    /// <summary>Encoded by <see cref="ReleaseNumbers"/>.</summary>
    public required ulong Sequence { init; get; }

    public required long IssuedAt { init; get; }

    public required long ExpiresAt { init; get; }

    public IReadOnlyList<PublicKey> Revoked { init; get; } = [];

    public required PublicKey Root { init; get; }

    public byte[] Signature { init; get; } = [];

    /// <summary>Signs <paramref name="draft"/>'s payload (everything but the signature) with
    /// <paramref name="root"/> — <paramref name="draft"/>'s own <see cref="Root"/> must already be that key.</summary>
    public static ReleaseKeyCertificate Sign(ReleaseKeyCertificate draft, SigningKeyPair root)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(root);
        // These checks run only when signing. Decode accepts any window and Root without checking
        // them.
        if (draft.Root != root.PublicKey || draft.Revoked.Count > MaxRevoked || draft.ExpiresAt <= draft.IssuedAt)
        {
            throw new ArgumentException("Bad key certificate.", nameof(draft));
        }

        // The signature covers the domain-separated payload, so the same bytes signed for another
        // record type won't verify here.
        return draft with { Signature = root.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())) };
    }

    /// <summary>
    /// Only proves that the embedded Root signed it. Whether Root is an accepted root key has to be
    /// checked separately.
    /// </summary>
    public bool VerifySignature()
        => SigningKeyPair.Verify(Root, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static ReleaseKeyCertificate Decode(ReadOnlyMemory<byte> data)
        => ReleaseEncoding.Read(data, (r, signature) =>
        {
            r.ReadStartArray();
            var releaseKey = new PublicKey(r.ReadByteString());
            var sequence = r.ReadUInt64();
            var issuedAt = r.ReadInt64();
            var expiresAt = r.ReadInt64();
            var revokedCount = RecordEncoding.ReadArrayLength(r);
            // Checked before the array is allocated, so an oversized count from the input never
            // drives allocation.
            if (revokedCount > MaxRevoked)
            {
                throw new FormatException("Too many revoked keys.");
            }

            var revoked = new PublicKey[revokedCount];
            for (var i = 0; i < revokedCount; i++)
            {
                revoked[i] = new PublicKey(r.ReadByteString());
            }

            // Closes the revoked list. Root is read next, and the last ReadEndArray closes the
            // outer six-item array.
            r.ReadEndArray();
            var root = new PublicKey(r.ReadByteString());
            r.ReadEndArray();
            return new ReleaseKeyCertificate
            {
                ReleaseKey = releaseKey,
                Sequence = sequence,
                IssuedAt = issuedAt,
                ExpiresAt = expiresAt,
                Revoked = revoked,
                Root = root,
                Signature = signature,
            };
        });

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // The field order here must match Decode exactly, because the signature covers these
        // bytes.
        writer.WriteStartArray(6);
        writer.WriteByteString(ReleaseKey.Bytes);
        writer.WriteUInt64(Sequence);
        writer.WriteInt64(IssuedAt);
        writer.WriteInt64(ExpiresAt);
        writer.WriteStartArray(Revoked.Count);
        foreach (var key in Revoked)
        {
            writer.WriteByteString(key.Bytes);
        }

        writer.WriteEndArray();
        writer.WriteByteString(Root.Bytes);
        writer.WriteEndArray();
        return writer.Encode();
    }
}

/// <summary>
/// One file inside a release — its name, size and SHA-256 hash, so a host can verify what it downloads.
/// </summary>
public sealed record ReleaseFile(string Name, long Size, byte[] Sha256)
{
    public const int MaxNameLength = 100;

    /// <summary>
    /// The rules forbid path separators and a leading dot, so a name such as "../x" or ".hidden" is
    /// invalid. A 32-byte hash is exactly the SHA-256 length.
    /// </summary>
    public bool IsValid
        => Name.Length > 0 && Name.Length <= MaxNameLength && Name[0] != '.'
           && Name.All(c => char.IsAsciiLetterOrDigit(c) || c == '-' || c == '.' || c == '_')
           && Size >= 0 && Sha256.Length == 32;
}
