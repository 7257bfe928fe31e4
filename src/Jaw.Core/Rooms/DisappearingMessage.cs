/*
 * Defines a signed, CBOR-encoded record carrying a message to one room member, with one of a fixed
 * set of view times. Create checks the view time and text, builds the record with an empty
 * signature, then signs its eight-field encoding together with Domain and attaches the result.
 * Encode appends the signature as a ninth array element, Id hashes that full form, and Decode
 * reverses it and repeats the length and view-time checks. WriteFields feeds the signing,
 * verification and encoding paths, so its field order is shared by all of them.
 */
using System.Formats.Cbor;

using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>
/// A signed message addressed to one member of a room. It is shown for one of the offered
/// view times.
/// </summary>
public sealed record DisappearingMessage(SealedObjectId Room, string Channel, UserId Author,
    PublicKey AuthorDevice, UserId Receiver, long SentAt, int ViewSeconds, string Text)
{
    /// <summary>
    /// Passed to RecordEncoding.SigningInput in both Create and VerifySignature, so changing it
    /// makes existing signatures fail to verify.
    /// </summary>
    public const string Domain = "jaw/disappearing-message/v1";
    public const int MaxTextLength = 3_000;

    public byte[] Signature { get; init; } = [];

    /// <summary>The offered view times: 10s, 1m, 1h, 24h.</summary>
    public static IReadOnlyList<int> ViewTimes { get; } = [10, 60, 3600, 86400];

    /// <summary>
    /// The hash covers the signature too, so identical fields with a different signature give a
    /// different Id.
    /// </summary>
    public byte[] Id => System.Security.Cryptography.SHA256.HashData(Encode());

    public static DisappearingMessage Create(SealedObjectId room, string channel, UserId author,
        SigningKeyPair device, UserId receiver, DateTimeOffset sentAt, int viewSeconds, string text)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(text);
        if (!ViewTimes.Contains(viewSeconds))
            throw new ArgumentException("Pick one of the offered view times.", nameof(viewSeconds));
        // Length counts UTF-16 code units, so a character stored as a surrogate pair counts as two
        // toward the limit.
        if (text.Length is 0 or > MaxTextLength)
            throw new ArgumentException($"A disappearing message has 1 to {MaxTextLength} characters.", nameof(text));

        // A null channel is stored as an empty string.
        var message = new DisappearingMessage(room, channel ?? "", author, device.PublicKey, receiver,
            sentAt.ToUnixTimeMilliseconds(), viewSeconds, text);
        // Signing bytes come from WriteFields alone, so the still-empty Signature plays no part in
        // what is signed.
        return message with
        {
            Signature = device.Sign(RecordEncoding.SigningInput(Domain, message.SigningBytes())),
        };
    }

    public bool VerifySignature() => SigningKeyPair.Verify(AuthorDevice,
        RecordEncoding.SigningInput(Domain, SigningBytes()), Signature);

    public byte[] SigningBytes()
    {
        var w = RecordEncoding.NewWriter();
        // The array header of 8 must match the eight writes in WriteFields.
        WriteFields(w, 8);
        w.WriteEndArray();
        return w.Encode();
    }

    public byte[] Encode()
    {
        var w = RecordEncoding.NewWriter();
        // Declaring 9 leaves room for the signature written after the eight fields.
        WriteFields(w, 9);
        w.WriteByteString(Signature);
        w.WriteEndArray();
        return w.Encode();
    }

    /// <summary>Reads the nine-element form <see cref="Encode"/> writes; FormatException on
    /// anything else. The signature is read, not checked.</summary>
    public static DisappearingMessage Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var r = RecordEncoding.NewReader(data);
            if (RecordEncoding.ReadArrayLength(r) != 9) throw new FormatException("Not a disappearing message.");
            // C# evaluates constructor arguments left to right, so these reads follow the write
            // order of WriteFields.
            var message = new DisappearingMessage(new SealedObjectId(r.ReadByteString()), r.ReadTextString(),
                new UserId(new PublicKey(r.ReadByteString())), new PublicKey(r.ReadByteString()),
                new UserId(new PublicKey(r.ReadByteString())), r.ReadInt64(), r.ReadInt32(), r.ReadTextString())
            {
                Signature = r.ReadByteString(),
            };
            r.ReadEndArray();
            // Remaining bytes mean trailing data after the array. The text and view-time checks
            // repeat Create's rules, while SentAt and Channel are accepted as read.
            if (r.BytesRemaining != 0 || message.Text.Length is 0 or > MaxTextLength || !ViewTimes.Contains(message.ViewSeconds))
                throw new FormatException("Not a disappearing message.");
            return message;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException
            or ArgumentException)
        {
            // Reader and constructor errors are wrapped, so callers only need to handle
            // FormatException.
            throw new FormatException("Malformed disappearing message.", ex);
        }
    }

    private void WriteFields(CborWriter w, int count)
    {
        w.WriteStartArray(count);
        w.WriteByteString(Room.Bytes);
        w.WriteTextString(Channel);
        w.WriteByteString(Author.Key.Bytes);
        w.WriteByteString(AuthorDevice.Bytes);
        w.WriteByteString(Receiver.Key.Bytes);
        w.WriteInt64(SentAt);
        w.WriteInt32(ViewSeconds);
        w.WriteTextString(Text);
    }
}
