/*
 * Encodes and decodes the CBOR messages that an app and its runtime pass through a room. Each
 * message is an array whose first item is a tag, followed by that type's fields. Decode picks the
 * type from the tag and the array length together, and returns null for anything it does not
 * accept. Hello is the only signed message: its payload of app key, room and send time is signed
 * under HelloDomain and carried as a nested byte string beside the signature.
 */
using System;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Naming;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.NodeApps;

/// <summary>Messages an app and its runtime exchange through the room — sent as chat body strings.</summary>
public static class AppRoomMessages
{
    public const string HelloDomain = "jaw/nodeapp-hello/v1";
    /// <summary>
    /// Every AppCall and Answer token must be exactly this many bytes for Decode to accept the
    /// message.
    /// </summary>
    public const int TokenLength = 16;

    /// <summary>
    /// Each message is written with its tag first. Changing a value stops messages already encoded
    /// with the old value from decoding.
    /// </summary>
    private const uint HelloTag = 1, AppCallTag = 2, AnswerTag = 3, AdvertTag = 4, AppIdClaimTag = 5;

    /// <summary>The app's public identity, proved with a <see cref="HandleClaim"/> in the app-id family.</summary>
    public sealed record AppIdClaim(HandleClaim Claim);

    public sealed record Hello(PublicKey App, SealedObjectId Room, long SentAt, byte[] Signature)
    {
        /// <summary>Announce the app server in a room; the app answers with advert + claim.</summary>
        public static Hello Create(SigningKeyPair app, SealedObjectId room, DateTimeOffset now)
        {
            ArgumentNullException.ThrowIfNull(app);
            var hello = new Hello(app.PublicKey, room, now.ToUnixTimeMilliseconds(), []);
            // The record is first built with an empty signature. That is harmless because Payload
            // covers only App, Room and SentAt, so the signature is computed over those and then
            // set on a copy.
            return hello with { Signature = app.Sign(RecordEncoding.SigningInput(HelloDomain, hello.Payload())) };
        }

        public bool Verify(SealedObjectId room)
        {
            // The room comparison runs first, so a hello for another room is rejected without a
            // signature check.
            return Room == room && SigningKeyPair.Verify(
                App, RecordEncoding.SigningInput(HelloDomain, Payload()), Signature);
        }

        /// <summary>
        /// Create, Verify and Encode(Hello) all use this method, and ReadHello parses the same
        /// three-item layout, so the two must change together.
        /// </summary>
        internal byte[] Payload()
        {
            var writer = RecordEncoding.NewWriter();
            writer.WriteStartArray(3);
            writer.WriteByteString(App.Bytes);
            writer.WriteByteString(Room.Bytes);
            writer.WriteInt64(SentAt);
            writer.WriteEndArray();
            return writer.Encode();
        }
    }

    /// <summary>An app request: the token joins it to the answer; the reply key is carried in the clear.</summary>
    public sealed record AppCall(byte[] Token, byte[] ReplyKey, byte[] SealedRequest);

    /// <summary>The app's answer — sealed to the options the call carried (see <see cref="AppReply"/>).</summary>
    public sealed record Answer(byte[] Token, byte[] SealedReply);

    /// <summary>An advert record announced into the room by the app server.</summary>
    public sealed record Advert(NodeAppAdvert Record);

    public static byte[] Encode(AppIdClaim m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteUInt32(AppIdClaimTag);
        writer.WriteByteString(m.Claim.Encode());
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static byte[] Encode(Advert m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(2);
        writer.WriteUInt32(AdvertTag);
        writer.WriteByteString(m.Record.Encode());
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Writes [1, payload, signature]. The payload stays a byte string, so the receiver gets
    /// exactly the bytes that were signed.
    /// </summary>
    public static byte[] Encode(Hello m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteUInt32(HelloTag);
        writer.WriteByteString(m.Payload());
        writer.WriteByteString(m.Signature);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// For example, a call becomes [2, token, replyKey, sealedRequest], a four-item array that
    /// Decode matches as (2, 4).
    /// </summary>
    public static byte[] Encode(AppCall m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(4);
        writer.WriteUInt32(AppCallTag);
        writer.WriteByteString(m.Token);
        writer.WriteByteString(m.ReplyKey);
        writer.WriteByteString(m.SealedRequest);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static byte[] Encode(Answer m)
    {
        ArgumentNullException.ThrowIfNull(m);
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteUInt32(AnswerTag);
        writer.WriteByteString(m.Token);
        writer.WriteByteString(m.SealedReply);
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static object? Decode(byte[] data)
    {
        try
        {
            var reader = RecordEncoding.NewReader(data);
            var length = RecordEncoding.ReadArrayLength(reader);
            var tag = reader.ReadUInt32();
            // Both the tag and the length must match, so a tag-3 array with four items, or any
            // unknown tag, takes the null arm. The items left unread then make ReadEndArray throw,
            // and the catch also turns that into null.
            object? message = (tag, length) switch
            {
                (HelloTag, 3) => ReadHello(reader.ReadByteString(), reader.ReadByteString()),
                (AppCallTag, 4) => new AppCall(reader.ReadByteString(), reader.ReadByteString(), reader.ReadByteString()),
                (AnswerTag, 3) => new Answer(reader.ReadByteString(), reader.ReadByteString()),
                (AdvertTag, 2) => new Advert(NodeAppAdvert.Decode(reader.ReadByteString())),
                (AppIdClaimTag, 2) => new AppIdClaim(HandleClaim.Decode(reader.ReadByteString(), NameFamily.AppIds)),
                _ => null,
            };
            // Example: a call with a 16-byte token passes the check below only if its reply key is
            // exactly XWing.PublicKeyLength bytes, and a 15-byte token gives null.
            reader.ReadEndArray();
            // Tokens and reply keys are fixed-width — reject bad ones here.
            return message switch
            {
                AppCall { Token: var t } c when t.Length != TokenLength || c.ReplyKey.Length != XWing.PublicKeyLength => null,
                Answer { Token: var t } when t.Length != TokenLength => null,
                _ => message,
            };
        }
        catch (Exception exc) when (exc is CborContentException or InvalidOperationException
            or OverflowException or ArgumentException or FormatException)
        {
            // A failure in the outer reader or in the nested hello, advert or claim decoding ends
            // here as null, so callers need only a null check.
            return null;
        }
    }

    private static Hello ReadHello(byte[] payload, byte[] signature)
    {
        var reader = RecordEncoding.NewReader(payload);
        // The hello payload has its own array header, which is checked separately from the outer
        // three-item message.
        if (RecordEncoding.ReadArrayLength(reader) != 3)
        {
            throw new FormatException("Bad hello.");
        }
        var hello = new Hello(
            new PublicKey(reader.ReadByteString()),
            new SealedObjectId(reader.ReadByteString()),
            reader.ReadInt64(),
            signature);
        reader.ReadEndArray();
        return hello;
    }
}
