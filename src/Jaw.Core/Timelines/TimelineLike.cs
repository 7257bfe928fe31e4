namespace Jaw.Core.Timelines;

/// <summary>
/// A signed <b>like</b> (or its retraction) of a <see cref="TimelinePost"/> — a
/// <c>jaw/timeline-like/v1</c> record. Deliberately tiny: a like names <i>who</i>, <i>the
/// post</i>, <i>on/off</i>, <i>when</i> — never a comment (that would need <c>jaw/group/v1</c>,
/// i.e. Social Plus).
///
/// <para><b>Replication: host-gossiped.</b> Likes gossip with the same five-host fan-out as
/// timeline posts (<see cref="TimelinePlacement"/>), on the same channel — so a like is held
/// wherever its liker's posts are. Two vantage points can thereby each hold exactly one of a
/// (liker, post, latest-wins) pair's competing records: the gossip digest's per-author root
/// exchange converges them, and the carrier-reconcile responsibility proof does the same for
/// holders the post's verification doesn't touch (<c>TimelinePosts.FetchedByteLikesAsync</c>).</para>
///
/// <para><b>Authority.</b> <see cref="Liker"/> is the real identity; <see cref="Signer"/> is the
/// device that signed (one of the liker's — profile or device key; verified at sweep time against
/// the liker's device list). Latest <c>(liker, post)</c> by <c>(CreatedAt, Id)</c> wins, like
/// profiles. A like links nothing.</para>
/// </summary>
public sealed record TimelineLike
{
    /// <summary>Domain-separation string for the publisher's signature.</summary>
    public const string Domain = "jaw/timeline-like/v1";

    /// <summary>Wire ceiling — two keys, a ref, a flag and a timestamp; nothing else can ride.</summary>
    public const int MaxEncodedLength = 512;

    /// <summary>Whose like/unlike this is — the real identity.</summary>
    public required Jaw.Core.Identity.UserId Liker { get; init; }

    /// <summary>Who signed it — the liker's profile key or one of its device keys (verified against the device list).</summary>
    public required Jaw.Core.Crypto.PublicKey Signer { get; init; }

    /// <summary>Which post (its ref: id + author).</summary>
    public required TimelineRef Post { get; init; }

    /// <summary><c>true</c> = like, <c>false</c> = unlike (a signed tombstone — relays keep it).</summary>
    public required bool On { get; init; }

    /// <summary>Author-asserted Unix timestamp (seconds). Latest (<c>CreatedAt</c>, then <c>Id</c>) wins per <c>(liker, post)</c>.</summary>
    public required long CreatedAt { get; init; }

    /// <summary>Signature by <see cref="Signer"/> over <see cref="Domain"/> + the canonical payload.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Create and sign a like/unlike by <paramref name="signer"/> (normally the liker's profile key).</summary>
    public static TimelineLike Create(
        Jaw.Core.Crypto.SigningKeyPair signer, Jaw.Core.Identity.UserId liker, TimelineRef post, bool on, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(signer);
        ArgumentNullException.ThrowIfNull(post);
        // The payload is encoded before the signature exists, so the signature covers every field
        // except itself.
        var like = new TimelineLike
        {
            Liker = liker,
            Signer = signer.PublicKey,
            Post = post,
            On = on,
            CreatedAt = now.ToUnixTimeSeconds(),
        };
        // A with-copy keeps the signed fields unchanged; altering any of them afterwards makes
        // VerifySignature fail.
        return like with
        {
            Signature = signer.Sign(Jaw.Core.Records.RecordEncoding.SigningInput(Domain, like.EncodePayload())),
        };
    }

    /// <summary>Does the signature over the domain-separated payload hold — under <see cref="Signer"/> itself?</summary>
    public bool VerifySignature() =>
        Post.Id.Length == TimelineEntry.IdLength && CreatedAt >= 0
        && Jaw.Core.Crypto.SigningKeyPair.Verify(Signer, Jaw.Core.Records.RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>Is <see cref="Signer"/> the liker's profile key or one of its current device keys (on its resolved device list)?</summary>
    public bool IsAuthorizedBy(Jaw.Core.Identity.DeviceList devices) =>
        Signer == Liker.Key
        || Jaw.Core.Identity.EncryptionTargets.For(Liker, devices).Any(d => d.DeviceKey == Signer);

    /// <summary>Encode to the wire bytes.</summary>
    public byte[] Encode() => Jaw.Core.Records.RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Decode wire bytes. Throws <see cref="FormatException"/>.</summary>
    public static TimelineLike Decode(ReadOnlyMemory<byte> data)
    {
        // The size check comes before any CBOR parsing, so an oversize input is refused without
        // being read.
        if (data.Length > MaxEncodedLength)
            throw new FormatException("Like too large.");
        try
        {
            var (payload, signature) = Jaw.Core.Records.RecordEncoding.OpenEnvelope(data);
            var reader = Jaw.Core.Records.RecordEncoding.NewReader(payload);
            // Exactly five fields in the fixed order EncodePayload writes; any other count is
            // rejected rather than skipped.
            if (Jaw.Core.Records.RecordEncoding.ReadArrayLength(reader) != 5)
                throw new FormatException("Not a like.");
            var liker = new Jaw.Core.Identity.UserId(new Jaw.Core.Crypto.PublicKey(reader.ReadByteString()));
            var signer = new Jaw.Core.Crypto.PublicKey(reader.ReadByteString());
            // A missing post ref is a format error, not a like of nothing.
            var post = TimelineRef.ReadOptional(reader) ?? throw new FormatException("A like names a post.");
            var on = reader.ReadBoolean();
            var createdAt = reader.ReadInt64();
            reader.ReadEndArray();
            // Bytes after the closing array would not be covered by the signed payload, so they
            // are refused.
            if (reader.BytesRemaining != 0)
                throw new FormatException("Trailing bytes.");
            return new TimelineLike
            {
                Liker = liker,
                Signer = signer,
                Post = post,
                On = on,
                CreatedAt = createdAt,
                Signature = signature,
            };
        }
        catch (Exception e) when (e is System.Formats.Cbor.CborContentException
            or OverflowException or InvalidOperationException or ArgumentException)
        {
            // CBOR, overflow and argument failures all surface as FormatException, the single
            // error Decode's callers need to handle.
            throw new FormatException("Malformed like.", e);
        }
    }

    /// <summary>
    /// Field order here defines both the wire layout and the signed bytes; Decode reads the same
    /// order, so a change must be made in both places at once.
    /// </summary>
    private byte[] EncodePayload()
    {
        var writer = Jaw.Core.Records.RecordEncoding.NewWriter();
        writer.WriteStartArray(5);
        writer.WriteByteString(Liker.Key.Bytes);
        writer.WriteByteString(Signer.Bytes);
        Post.Write(writer);
        writer.WriteBoolean(On);
        writer.WriteInt64(CreatedAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
