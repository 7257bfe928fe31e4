using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Links;
using Jaw.Core.Records;

namespace Jaw.Core.Messaging;

/// <summary>
/// A message between two users (design.md §4.6, §6.4): signed by the sending device, sealed
/// to the recipient's device.
///
/// Version 1 is the original message. Version 2 supersedes it with an explicit <see cref="Kind"/>:
/// a <see cref="DirectMessageKind.Edit"/> or <see cref="DirectMessageKind.Delete"/> names the
/// original it changes, and is itself a signed message. Older versions still verify.
/// </summary>
public sealed partial record DirectMessage
{
    public const string Domain = "jaw/direct-message/v2";
    public const string DomainV1 = "jaw/direct-message/v1";
    public const string DomainV3 = "jaw/direct-message/v3";
    public const string DomainV4 = "jaw/direct-message/v4";
    public const int MaxTextLength = 4000;
    public const int IdLength = 16;

    /// <summary>2 by default (adds kinds — signing domain <see cref="Domain"/>).</summary>
    public int Version { get; init; } = 2;

    /// <summary>Version 3: signed previews of the links in the message named by <see cref="Target"/>.</summary>
    public IReadOnlyList<LinkPreview> Links { get; init; } = [];

    /// <summary>Version 4: photos and other files alongside the caption (<see cref="Text"/>).</summary>
    public IReadOnlyList<FileAttachment> Files { get; init; } = [];

    public DirectMessageKind Kind { get; init; }

    /// <summary>The id of the message an edit, a deletion or a preview refers to; empty otherwise.</summary>
    public byte[] Target { get; init; } = [];

    /// <summary>Random per message, echoed as a delivery receipt.</summary>
    public required byte[] Id { get; init; }
    public required UserId From { get; init; }

    /// <summary>The current device key of `from` (must be linked in its document).</summary>
    public required PublicKey FromDevice { get; init; }
    public required UserId To { get; init; }

    /// <summary>Milliseconds since the Unix epoch.</summary>
    public required long SentAt { get; init; }

    public required string Text { get; init; }
    public byte[] Signature { get; init; } = [];

    public static DirectMessage Create(
        UserId from, SigningKeyPair device, UserId to, string text, DateTimeOffset sentAt)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(text);
        if (text.Length is > MaxTextLength or 0)
            throw new ArgumentException($"Messages are 1-{MaxTextLength} characters.", nameof(text));

        var message = new DirectMessage
        {
            Id = RandomNumberGenerator.GetBytes(IdLength),
            From = from,
            FromDevice = device.PublicKey,
            To = to,
            SentAt = sentAt.ToUnixTimeMilliseconds(),
            Text = text,
        };
        // The payload excludes the signature, so the record is built first and signed afterwards.
        return message with
        {
            Signature = device.Sign(RecordEncoding.SigningInput(Domain, message.EncodePayload())),
        };
    }

    /// <summary>An edit or a deletion of the message that has <paramref name="target"/> as its id.</summary>
    public static DirectMessage CreateChange(
        UserId from, SigningKeyPair device, UserId to, DirectMessageKind kind, byte[] target,
        string text, DateTimeOffset sentAt)
    {
        ArgumentNullException.ThrowIfNull(target);
        // Only an Edit or a Delete is accepted here, and the target must be exactly 16 bytes, the
        // length of a message id.
        if (kind is DirectMessageKind.Message || target.Length != IdLength)
            throw new ArgumentException("A change needs a kind and the id of the message it changes.", nameof(kind));

        // Create rejects empty text, so a deletion passes a placeholder there and the text is
        // cleared below before signing again.
        var message = Create(from, device, to, kind == DirectMessageKind.Delete ? "-" : text,
                sentAt) with
        {
            Kind = kind,
            Target = target,
        };
        // The signature Create produced covers the placeholder text and kind Message, so it is
        // stale here and replaced next.
        message = message with
        {
            // deletion keeps no content at all
            Text = kind == DirectMessageKind.Delete ? "" : message.Text
        };
        // Re-signing last makes the signature cover the final kind, target and empty text;
        // verification of a deletion requires empty text.
        return message with
        {
            Signature = device.Sign(RecordEncoding.SigningInput(Domain, message.EncodePayload())),
        };
    }

    /// <remarks>
    /// <see cref="Create"/> produces a version 2 message; links need version 3, a domain of its
    /// own, so the same bytes never sign as one and decode as another (design.md §9.3).
    /// </remarks>
    public static DirectMessage CreateLinkPreview(
        UserId from, SigningKeyPair device, UserId to, byte[] target,
        IReadOnlyList<LinkPreview> links, DateTimeOffset sentAt)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(target);
        ArgumentNullException.ThrowIfNull(links);
        // A preview always points at exactly one earlier message by its 16-byte id; its own text
        // stays empty.
        if (target.Length != IdLength || !LinkPreview.AreValid(links))
            throw new ArgumentException("A link preview needs the message's id and valid previews.", nameof(links));

        var message = new DirectMessage
        {
            Version = 3,
            Kind = DirectMessageKind.LinkPreview,
            Target = target,
            Links = links,
            Id = RandomNumberGenerator.GetBytes(IdLength),
            From = from,
            FromDevice = device.PublicKey,
            To = to,
            SentAt = sentAt.ToUnixTimeMilliseconds(),
            Text = "",
        };
        return message with
        {
            Signature = device.Sign(RecordEncoding.SigningInput(DomainV3, message.EncodePayload())),
        };
    }

    /// <remarks>
    /// Version 4 rides in its own domain for the same reason version 3 does: the same bytes
    /// must never sign as one version and decode as another (design.md §9.3).
    /// </remarks>
    public static DirectMessage CreateFile(
        UserId from, SigningKeyPair device, UserId to, string caption,
        IReadOnlyList<FileAttachment> files, DateTimeOffset sentAt)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(to);
        ArgumentNullException.ThrowIfNull(caption);
        ArgumentNullException.ThrowIfNull(files);
        // The caption may be empty here, unlike plain message text, but one to four valid files
        // are required.
        if (caption.Length > MaxTextLength
            || files.Count is 0 or > FileAttachment.MaxPerMessage
            || !files.All(f => f.IsValid))
            throw new ArgumentException(
                $"A file message has 1-4 valid files and a caption of at most {MaxTextLength} characters.", nameof(files));

        var message = new DirectMessage
        {
            Version = 4,
            Kind = DirectMessageKind.File,
            Files = files,
            Id = RandomNumberGenerator.GetBytes(IdLength),
            From = from,
            FromDevice = device.PublicKey,
            To = to,
            SentAt = sentAt.ToUnixTimeMilliseconds(),
            Text = caption,
        };
        return message with
        {
            Signature = device.Sign(RecordEncoding.SigningInput(DomainV4, message.EncodePayload())),
        };
    }

    /// <remarks>
    /// Signature only. Whether <see cref="FromDevice"/> is <see cref="From"/>'s current device
    /// is established against the directory document (design.md §6.4).
    /// </remarks>
    public bool VerifySignature() =>
        Id.Length == IdLength
        && Kind switch
        {
            DirectMessageKind.Message =>
                Text.Length is > 0 and <= MaxTextLength && Target.Length == 0,
            DirectMessageKind.Edit =>
                Text.Length is > 0 and <= MaxTextLength && Target.Length == IdLength,
            DirectMessageKind.Delete =>
                Text.Length == 0 && Target.Length == IdLength,
            DirectMessageKind.LinkPreview =>
                Text.Length == 0 && Target.Length == IdLength && LinkPreview.AreValid(Links),
            DirectMessageKind.File =>
                Text.Length <= MaxTextLength && Target.Length == 0
                && Files.Count is > 0 and <= FileAttachment.MaxPerMessage
                && Files.All(f => f.IsValid),
            _ => false,
        }
        // Previews and files each belong to one kind, or to none.
        && (Links.Count == 0 || Kind == DirectMessageKind.LinkPreview)
        && (Files.Count == 0 || Kind == DirectMessageKind.File)
        // Version 3 messages are previews, version 4 messages carry files.
        && Version == 3 == (Kind == DirectMessageKind.LinkPreview)
        && Version == 4 == (Kind == DirectMessageKind.File)
        // Version 1 predates kinds, so it can only be a plain message.
        && (Version != 1 || Kind == DirectMessageKind.Message)
        && SigningKeyPair.Verify(
            FromDevice,
            RecordEncoding.SigningInput(Version switch
            {
                1 => DomainV1,
                3 => DomainV3,
                4 => DomainV4,
                _ => Domain,
            }, EncodePayload()),
            Signature);

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>
    /// The inverse of <see cref="Encode"/>: the array length names the version (6, 8, 9 or 10
    /// fields). Only the shape is checked here; limits and the signature are VerifySignature's.
    /// </summary>
    public static DirectMessage Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var r = RecordEncoding.NewReader(payload);
            var version = RecordEncoding.ReadArrayLength(r) switch
            {
                6 => 1, 8 => 2, 9 => 3, 10 => 4,
                _ => throw new FormatException("Not a direct message."),
            };
            var id = r.ReadByteString();
            var from = new UserId(new PublicKey(r.ReadByteString()));
            var fromDevice = new PublicKey(r.ReadByteString());
            var to = new UserId(new PublicKey(r.ReadByteString()));
            var sentAt = r.ReadInt64();
            var kind = version == 1 ? DirectMessageKind.Message : (DirectMessageKind)r.ReadUInt32();
            var target = version == 1 ? [] : r.ReadByteString();
            var text = r.ReadTextString();
            IReadOnlyList<LinkPreview> links = version == 3 ? LinkPreview.ReadList(r) : [];
            var files = new List<FileAttachment>();
            if (version == 4)
            {
                // The reserved array must be empty: ReadEndArray refuses any item in it.
                r.ReadStartArray();
                r.ReadEndArray();
                var count = RecordEncoding.ReadArrayLength(r);
                // Checked before reading, as CreateFile allows at most four files.
                if (count > FileAttachment.MaxPerMessage) throw new FormatException("Too many files.");
                for (var i = 0; i < count; i++) files.Add(FileAttachment.Read(r));
                r.ReadEndArray();
            }
            r.ReadEndArray();
            return new DirectMessage
            {
                Version = version,
                Kind = kind,
                Target = target,
                Links = links,
                Files = files,
                Id = id,
                From = from,
                FromDevice = fromDevice,
                To = to,
                SentAt = sentAt,
                Text = text,
                Signature = signature,
            };
        }
        catch (Exception e) when (e is CborContentException or OverflowException
                                        or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed direct message.", e);
        }
    }

    private byte[] EncodePayload()
    {
        var w = RecordEncoding.NewWriter();
        // The array length must match the fields written below for each version: 6 without kind
        // and target, 8 with them, 9 adding previews, 10 adding the reserved array and files.
        w.WriteStartArray(Version switch { 1 => 6, 3 => 9, 4 => 10, _ => 8 });
        w.WriteByteString(Id);
        w.WriteByteString(From.Key.Bytes);
        w.WriteByteString(FromDevice.Bytes);
        w.WriteByteString(To.Key.Bytes);
        w.WriteInt64(SentAt);
        // Version 1 carries no kind or target, so its payload stays byte-identical to what older
        // senders signed.
        if (Version != 1)
        {
            w.WriteUInt32((uint)Kind);
            w.WriteByteString(Target);
        }
        w.WriteTextString(Text);
        if (Version == 3)
        {
            LinkPreview.WriteList(w, Links);
        }
        else if (Version == 4)
        {
            // Reserved, always an empty array.
            w.WriteStartArray(0);
            w.WriteEndArray();
            w.WriteStartArray(Files.Count);
            foreach (var file in Files) file.Write(w);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        return w.Encode();
    }
}
