/*
 * Builds, validates, signs and serializes timeline entries of several kinds: posts, replies,
 * deletes and hides. Each factory fills a draft with a random 16-byte id and the current Unix
 * time, and Sign checks the draft with Problem before signing the domain-tagged payload from
 * EncodePayload. Decode reads the same nine-item CBOR array in the same order that EncodePayload
 * writes it, so the two must change together. VerifySignature re-encodes the decoded fields and
 * checks the stored signature against them.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Timelines;

// A timeline entry: small signed notes in a user's local feed. Everything here is bytes:
// a fixed binary key (author's user key, signer's key authorized by the author's device
// list), and signatures. Encoded with the record envelope from RecordEncoding.

// Entries expire after thirty days.
public sealed record TimelineEntry : ISignedRecord<TimelineRef>
{
    /// <summary>
    /// Sign and VerifySignature both build the signed bytes from this value, so they must use the
    /// same one.
    /// </summary>
    public const string Domain = "jaw/timeline-entry/v1";

    public static readonly TimeSpan Lifetime = TimeSpan.FromDays(30);
    /// <summary>
    /// This counts UTF-16 code units, because IsPostText uses string.Length, so a character outside
    /// the BMP uses two of the 180.
    /// </summary>
    public const int MaxTextLength = 180;
    public const int IdLength = 16;
    /// <summary>
    /// Only Decode enforces this limit, and it does so before any parsing.
    /// </summary>
    public const int MaxEncodedLength = 2048;

    public required TimelineEntryKind Kind { get; init; }
    public required UserId Author { get; init; }
    public required PublicKey Signer { get; init; }
    public required byte[] Id { get; init; }
    public required long CreatedAt { get; init; }
    public string Text { get; init; } = "";
    public TimelineImageRef? Image { get; init; }
    public TimelineRef? ReplyTo { get; init; }
    public TimelineRef? Target { get; init; }
    public byte[] Signature { get; init; } = [];

    public TimelineRef Ref => new(Author, Id);
    TimelineRef ISignedRecord<TimelineRef>.Id => Ref;
    public ulong Sequence => 0;
    public long IssuedAt => CreatedAt;

    public bool IsKnownKind => Kind is TimelineEntryKind.Post or TimelineEntryKind.Reply
        or TimelineEntryKind.Delete or TimelineEntryKind.Hide;
    public bool IsPost => Kind is TimelineEntryKind.Post or TimelineEntryKind.Reply;
    /// <summary>
    /// CreatedAt is in Unix seconds. For example, CreatedAt 1000 gives an ExpiresAt of 1000 +
    /// 2,592,000 seconds.
    /// </summary>
    public DateTimeOffset ExpiresAt => DateTimeOffset.FromUnixTimeSeconds(CreatedAt) + Lifetime;

    /// <summary>
    /// The bound is inclusive: at exactly ExpiresAt the entry already counts as expired.
    /// </summary>
    public bool IsExpired(DateTimeOffset now) => now >= ExpiresAt;

    /// <summary>
    /// A null replyTo makes a Post and anything else makes a Reply. The text is normalized before
    /// Problem measures it, so trimmed outer whitespace does not count toward the limit.
    /// </summary>
    public static TimelineEntry Post(SigningKeyPair signer, UserId author, string text,
        TimelineImageRef? image, TimelineRef? replyTo, DateTimeOffset now)
        => Sign(signer, new TimelineEntry
        {
            Kind = replyTo is null ? TimelineEntryKind.Post : TimelineEntryKind.Reply,
            Author = author,
            Signer = signer.PublicKey,
            Id = RandomNumberGenerator.GetBytes(IdLength),
            CreatedAt = now.ToUnixTimeSeconds(),
            Text = NormalizeText(text),
            Image = image,
            ReplyTo = replyTo,
        });

    /// <summary>
    /// Problem rejects this unless target.Author equals author, so only your own entries can be
    /// deleted.
    /// </summary>
    public static TimelineEntry Delete(SigningKeyPair signer, UserId author, TimelineRef target,
        DateTimeOffset now)
        => Sign(signer, new TimelineEntry
        {
            Kind = TimelineEntryKind.Delete,
            Author = author,
            Signer = signer.PublicKey,
            Id = RandomNumberGenerator.GetBytes(IdLength),
            CreatedAt = now.ToUnixTimeSeconds(),
            Target = target,
        });

    /// <summary>
    /// This is the mirror of Delete: Problem rejects it when reply.Author equals author.
    /// </summary>
    public static TimelineEntry Hide(SigningKeyPair signer, UserId author, TimelineRef reply,
        DateTimeOffset now)
        => Sign(signer, new TimelineEntry
        {
            Kind = TimelineEntryKind.Hide,
            Author = author,
            Signer = signer.PublicKey,
            Id = RandomNumberGenerator.GetBytes(IdLength),
            CreatedAt = now.ToUnixTimeSeconds(),
            Target = reply,
        });

    private static TimelineEntry Sign(SigningKeyPair signer, TimelineEntry draft)
    {
        ArgumentNullException.ThrowIfNull(signer);
        // The check runs before signing, so an invalid draft throws an ArgumentException carrying
        // Problem's message and is never signed.
        var problem = draft.Problem();
        if (problem != null) throw new ArgumentException(problem);
        var signature = signer.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload()));
        // Signature is not part of the payload, so setting it on the copy does not change the
        // signed bytes.
        return draft with { Signature = signature };
    }

    public static string NormalizeText(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        // "\r\n" is replaced first so that a CRLF becomes one "\n" rather than two. For example, "
        // a\r\nb\r " becomes " a\nb\r ", then " a\nb\n ", and Trim leaves "a\nb".
        return text.Replace("\r\n", "\n").Replace('\r', '\n').Trim();
    }

    public static bool IsPostText(string text)
        => text.Length is > 0 and <= MaxTextLength &&
           !text.Any(c => char.IsControl(c) && c != '\n');

    // What, if anything, is wrong with this entry. Public so a client can diagnose a
    // rejection with a plain message instead of guessing; null means no problem was found.
    public string? Problem()
    {
        // This applies to every kind. Kinds that none of the cases below cover pass with no
        // further checks.
        if (Id.Length != IdLength || CreatedAt < 0) return "Bad entry id or time.";
        switch (Kind)
        {
            // Case order matters. The text check covers both post kinds first, so the image check
            // below runs only for posts whose text and shape are already valid.
            case TimelineEntryKind.Post or TimelineEntryKind.Reply when !IsPostText(Text):
                return $"A post is 1 to {MaxTextLength} characters.";
            case TimelineEntryKind.Post when ReplyTo is not null || Target is not null:
                return "A post doesn't answer or remove anything.";
            case TimelineEntryKind.Reply when ReplyTo is null || Target is not null:
                return "A reply answers one post.";
            case TimelineEntryKind.Post or TimelineEntryKind.Reply:
                // The image length must be 1 to MaxBytes, and a non-null hash must be 32 bytes,
                // which is the SHA-256 size.
                if (Image is { } image && (image.Length is <= 0 or > TimelineImage.MaxBytes || image.Hash is { Length: not 32 }))
                    return "Bad image.";
                break;
            // A delete carries only a target. It has no text, image or reply.
            case TimelineEntryKind.Delete
                when Target is null || Target.Author != Author || Text.Length > 0
                     || Image is not null || ReplyTo is not null:
                return "A delete removes one of your own entries.";
            // A hide also carries only a target.
            case TimelineEntryKind.Hide
                when Target is null || Target.Author == Author || Text.Length > 0
                     || Image is not null || ReplyTo is not null:
                return "A hide hides someone else's reply.";
        }
        return null;
    }

    /// <summary>
    /// Problem runs first, so a structurally invalid entry is rejected without any signature check.
    /// Changing any field alters the re-encoded payload and fails verification.
    /// </summary>
    public bool VerifySignature() => Problem() is null &&
        SigningKeyPair.Verify(Signer, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    // A device of this user is as good as the user's own key. Whether the signed device
    // list is genuine is the caller's problem — this is purely structural.
    public bool IsAuthorizedBy(DeviceList devices) =>
        Signer == Author.Key ||
        EncryptionTargets.For(Author, devices).Any(d => d.DeviceKey == Signer);

    // The signed form: [payload, signature]. The payload is what gets signed.
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static TimelineEntry Decode(ReadOnlyMemory<byte> data)
    {
        // Oversized input is rejected before any CBOR is read.
        if (data.Length > MaxEncodedLength) throw new FormatException("Timeline entry too large.");
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var r = RecordEncoding.NewReader(payload);
            // Nine matches the array EncodePayload writes.
            if (RecordEncoding.ReadArrayLength(r) != 9) throw new FormatException("Not a timeline entry.");
            // The cast does not check for defined values. Unknown kinds are kept, and IsKnownKind
            // reports them.
            var kind = (TimelineEntryKind)r.ReadUInt32();
            var author = new UserId(new PublicKey(r.ReadByteString()));
            var signer = new PublicKey(r.ReadByteString());
            var id = r.ReadByteString();
            var created = r.ReadInt64();
            var text = r.ReadTextString();
            TimelineImageRef? image = null;
            // The image is either CBOR null or a two-item [hash, length] array, as written in
            // EncodePayload.
            if (r.PeekState() == CborReaderState.Null) r.ReadNull();
            else
            {
                if (RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad image.");
                image = new TimelineImageRef(r.ReadByteString(), r.ReadInt32());
                r.ReadEndArray();
            }
            var replyTo = TimelineRef.ReadOptional(r);
            var target = TimelineRef.ReadOptional(r);
            r.ReadEndArray();
            // Extra data after the closing array inside the payload is refused.
            if (r.BytesRemaining != 0) throw new FormatException("Trailing bytes.");
            // Decode checks only the shape of the data. Callers still need Problem or
            // VerifySignature.
            return new TimelineEntry
            {
                Kind = kind, Author = author, Signer = signer, Id = id, CreatedAt = created,
                Text = text, Image = image, ReplyTo = replyTo, Target = target,
                Signature = signature,
            };
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            // The reader and constructor exceptions become one FormatException, with the cause
            // kept as the inner exception.
            throw new FormatException("Malformed timeline entry.", ex);
        }
    }

    /// <summary>
    /// The field order here is the wire format that Decode relies on.
    /// </summary>
    private byte[] EncodePayload()
    {
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(9);
        w.WriteUInt32((uint)Kind);
        w.WriteByteString(Author.Key.Bytes);
        w.WriteByteString(Signer.Bytes);
        w.WriteByteString(Id);
        w.WriteInt64(CreatedAt);
        w.WriteTextString(Text);
        if (Image is { } image) { w.WriteStartArray(2); w.WriteByteString(image.Hash); w.WriteInt32(image.Length); w.WriteEndArray(); }
        else w.WriteNull();
        WriteOptional(w, ReplyTo);
        WriteOptional(w, Target);
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>
    /// An absent reference is written as CBOR null, which TimelineRef.ReadOptional turns back into
    /// null.
    /// </summary>
    private static void WriteOptional(CborWriter w, TimelineRef? reference)
    {
        if (reference is null) w.WriteNull();
        else reference.Write(w);
    }
}
