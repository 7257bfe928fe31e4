using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Updates;

/// <summary>
/// A signed description of one release: exactly which files it contains, by
/// SHA-256, and which protocol versions it speaks.
/// </summary>
/// <remarks>
/// <para>
/// Every file in the release is listed with its length and digest and the
/// whole list is covered by one signature, so a single check tells a client
/// whether a file it fetched is exactly the file that was published.
/// </para>
/// <para>
/// Numeric <em>and</em> human-readable versions are both carried: the number
/// is what an updater orders on — there is no parsing of arbitrary version
/// strings here — and the text is for showing people.
/// </para>
/// </remarks>
public sealed record ReleaseManifest
{
    /// <summary>Domain separator for a release manifest's signature.</summary>
    public const string Domain = "jaw/release-manifest/v1";

    /// <summary>A release holds at most this many files.</summary>
    public const int MaxFiles = 100;

    /// <summary>Longest accepted change note.</summary>
    public const int MaxNotesLength = 4000;

    /// <summary>
    /// The whole encoded record must fit here, so a stream cannot ask for
    /// unbounded reads.
    /// </summary>
    public const int MaxEncodedLength = 64 * 1024;

    /// <summary>The product this manifest is for.</summary>
    public required string Product { get; init; }

    /// <summary>The release's human-readable version, for display only.</summary>
    public required string Version { get; init; }

    /// <summary>
    /// The monotonic release counter. Ordering uses <em>this</em>, and only
    /// this — never <see cref="Version"/>.
    /// </summary>
    public required ulong Release { get; init; }

    /// <summary>When the release was published, as UTC Unix seconds.</summary>
    public required long ReleasedAt { get; init; }

    /// <summary>The lowest wire-protocol version this release speaks.</summary>
    public required int ProtocolMin { get; init; }

    /// <summary>The highest wire-protocol version this release speaks.</summary>
    public required int ProtocolMax { get; init; }

    /// <summary>Every file the release contains, with its digest.</summary>
    public required IReadOnlyList<ReleaseFile> Files { get; init; }

    /// <summary>A short human-readable change note. Never authoritative.</summary>
    public string Notes { get; init; } = "";

    /// <summary>
    /// The lowest release a <em>security</em> bundle may still downgrade this
    /// one to in an emergency, or <c>0</c> for "no lower bound".
    /// </summary>
    public ulong MinimumSafeRelease { get; init; }

    /// <summary>The release key this manifest is signed with.</summary>
    public required PublicKey SigningKey { get; init; }

    /// <summary>The signature over the canonical payload. Not part of it.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Total size of the release in bytes, summed from its files.</summary>
    public long TotalSize => Files.Sum(f => f.Size);

    /// <summary>True when every field is within its documented limit.</summary>
    public bool IsWithinLimits =>
        ReleaseProducts.IsKnown(Product)
        && Version.Length is > 0 and <= 32
        && Release > 0
        && Files.Count is > 0 and <= MaxFiles
        && Files.All(f => f.IsValid)
        // And no two entries may name the same path: a duplicate lets one
        // entry's digest overwrite another's when a map is built from them.
        && Files.Select(f => f.Name).Distinct(StringComparer.OrdinalIgnoreCase).Count() == Files.Count
        && Notes.Length <= MaxNotesLength
        // An inverted pair is refused rather than clamped.
        && ProtocolMin <= ProtocolMax;

    /// <summary>
    /// A copy carrying a signature. Refuses a draft whose key is not the
    /// signing key's, that is out of limits, or whose encoding is too large.
    /// </summary>
    public static ReleaseManifest Sign(ReleaseManifest draft, SigningKeyPair releaseKey)
    {
        // Both arguments are checked before either is used, so a null fails here with its
        // parameter name rather than later inside key comparison or encoding.
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(releaseKey);

        // Signing a manifest that will not even be accepted locally would
        // produce a file that wastes its recipients' time; refuse up front.
        if (draft.SigningKey != releaseKey.PublicKey || !draft.IsWithinLimits)
        {
            // One message covers a key mismatch and an out-of-limits draft alike; callers cannot
            // tell which rule failed from this exception.
            throw new ArgumentException("Bad manifest.", nameof(draft));
        }

        // The signature covers the domain-prefixed payload only, never itself, so the same payload
        // bytes are what the verifier rebuilds from the decoded fields.
        var signed = draft with
        {
            Signature = releaseKey.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())),
        };

        // The size limit is checked on the signed encoding, because the signature adds bytes the
        // draft lacks; a draft just under the limit can still be refused here.
        if (signed.Encode().Length > MaxEncodedLength)
        {
            throw new ArgumentException("Manifest too large.", nameof(draft));
        }

        return signed;
    }

    /// <summary>Verifies the release key's own signature — a claim only.</summary>
    public bool VerifySignature()
    {
        // The payload is re-encoded from the fields, so a decoded manifest verifies only if its
        // fields encode back to the same bytes that were signed.
        return SigningKeyPair.Verify(
            SigningKey,
            RecordEncoding.SigningInput(Domain, EncodePayload()),
            Signature);
    }

    /// <summary>Encodes the signed record.</summary>
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>
    /// Decodes without verifying the signature. Whether the manifest may be
    /// trusted is decided by <see cref="ReleaseVerifier"/>.
    /// </summary>
    public static ReleaseManifest Decode(ReadOnlyMemory<byte> data)
    {
        // Refused before any parsing, so an oversized input costs no decoding work; this matches
        // the limit Sign enforces on the way out.
        if (data.Length > MaxEncodedLength)
        {
            throw new FormatException("Manifest too large.");
        }

        // Field order here must mirror EncodePayload exactly; reading a field out of order either
        // throws or assigns a value to the wrong property.
        return ReleaseEncoding.Read(data, static (r, signature) =>
        {
            r.ReadStartArray();

            var product = r.ReadTextString();
            var version = r.ReadTextString();
            var release = r.ReadUInt64();
            var releasedAt = r.ReadInt64();
            // The protocol pair is taken as it stands; an inverted pair is only caught later by
            // IsWithinLimits, not here.
            var minimum = r.ReadInt32();
            var maximum = r.ReadInt32();

            // The count comes from the input, so it is bounded before an array of that length is
            // created; a count of zero passes here and is refused later by IsWithinLimits.
            var count = RecordEncoding.ReadArrayLength(r);
            if (count > MaxFiles)
            {
                // Refuse on the count BEFORE allocating for it.
                throw new FormatException("Too many files.");
            }

            var files = new ReleaseFile[count];
            for (var i = 0; i < count; i++)
            {
                r.ReadStartArray();
                // Each file entry is a fixed three-item array of name, size and digest, in the
                // order EncodePayload writes them.
                files[i] = new ReleaseFile(
                    r.ReadTextString(), r.ReadInt64(), r.ReadByteString());
                r.ReadEndArray();
            }

            r.ReadEndArray();

            var notes = r.ReadTextString();
            var floor = r.ReadUInt64();
            // The key is read into the record as stated; whether it is the certificate's release
            // key is decided by ReleaseVerifier, not here.
            var key = new PublicKey(r.ReadByteString());

            r.ReadEndArray();

            // No limits are applied to the decoded values; an out-of-range manifest decodes
            // successfully and fails in ReleaseVerifier.
            return new ReleaseManifest
            {
                Product = product,
                Version = version,
                Release = release,
                ReleasedAt = releasedAt,
                ProtocolMin = minimum,
                ProtocolMax = maximum,
                Files = files,
                Notes = notes,
                MinimumSafeRelease = floor,
                SigningKey = key,
                Signature = signature,
            };
        });
    }

    private byte[] EncodePayload()
    {
        var w = RecordEncoding.NewWriter();
        // The ten items are product, version, release, release time, the two protocol bounds, the
        // file list, notes, safe-release floor and key; changing the count or order changes every
        // signature.
        w.WriteStartArray(10);
        w.WriteTextString(Product);
        w.WriteTextString(Version);
        w.WriteUInt64(Release);
        w.WriteInt64(ReleasedAt);
        w.WriteInt32(ProtocolMin);
        w.WriteInt32(ProtocolMax);
        // The declared length must equal the number of entries written below, or the writer
        // rejects the array.
        w.WriteStartArray(Files.Count);

        // In the order the publisher arranged them. No sort is applied here:
        // the recorded order is the one that is signed.
        foreach (var f in Files)
        {
            w.WriteStartArray(3);
            w.WriteTextString(f.Name);
            w.WriteInt64(f.Size);
            w.WriteByteString(f.Sha256);
            w.WriteEndArray();
        }

        w.WriteEndArray();
        w.WriteTextString(Notes);
        w.WriteUInt64(MinimumSafeRelease);
        // The signing key sits inside the signed payload, so a manifest cannot be re-attributed to
        // another key without breaking its signature.
        w.WriteByteString(SigningKey.Bytes);
        w.WriteEndArray();
        return w.Encode();
    }
}
