/*
 * Round-trips signed Core records through Encode and Decode, checking that the decoded form
 * re-encodes to the same bytes, keeps its key fields and, where signed as built, still verifies.
 * The last test feeds every decoder bytes it must refuse: a truncated encoding, an encoding over
 * its size limit and a direct message whose payload has a field count no version uses. Keys A and
 * B and one timestamp are made once and shared by all tests.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.Links;
using Jaw.Core.Messaging;
using Jaw.Core.NodeApps;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Tests.Core;

/// <summary>Decode is the inverse of Encode: signed records read back, re-encode byte for byte and still verify.</summary>
public class DecoderTestsA
{
    /// <summary>
    /// A signs as the sender or author throughout; B is the other party.
    /// </summary>
    static readonly SigningKeyPair A = SigningKeyPair.Generate(), B = SigningKeyPair.Generate();
    static readonly UserId UserA = new(A.PublicKey), UserB = new(B.PublicKey);
    static readonly DateTimeOffset Now = DateTimeOffset.UtcNow;

    [Theory]
    [InlineData(1)] [InlineData(2)] [InlineData(3)] [InlineData(4)]
    public void DirectMessageEachVersionRoundTrips(int version)
    {
        var target = RandomNumberGenerator.GetBytes(DirectMessage.IdLength);
        // Each version comes from a different constructor: plain text, an edit of a target, a link
        // preview and a file attachment.
        var message = version switch
        {
            1 => DirectMessage.Create(UserA, A, UserB, "hi", Now) with { Version = 1 },
            2 => DirectMessage.CreateChange(UserA, A, UserB, DirectMessageKind.Edit, target, "hi!", Now),
            3 => DirectMessage.CreateLinkPreview(UserA, A, UserB, target,
                [new LinkPreview("https://example.org/", "Ex", "Title", "", [], 0, 0)], Now),
            _ => DirectMessage.CreateFile(UserA, A, UserB, "cap",
                [new FileAttachment("a.txt", "text/plain", 3, new byte[32], [new byte[32]], [], 0, 0, [])], Now),
        };
        var decoded = DirectMessage.Decode(message.Encode());
        // Byte-for-byte equality of the re-encoding shows no field was lost or reordered.
        Assert.Equal(message.Encode(), decoded.Encode());
        Assert.Equal((version, message.Kind, message.Links.Count, message.Files.Count),
            (decoded.Version, decoded.Kind, decoded.Links.Count, decoded.Files.Count));
        // Version 1 here is relabelled after signing, so only the others verify.
        Assert.Equal(version != 1, decoded.VerifySignature());
    }

    [Theory]
    [InlineData(false)] [InlineData(true)]
    public void AppRequestShortAndLongFormsRoundTrip(bool continued)
    {
        using var session = SigningKeyPair.Generate();
        using var member = SigningKeyPair.Generate();
        // The continued form carries a session mode, a member key and A as sender; the open form
        // leaves those out.
        var request = continued
            ? AppRequest.Create(session, B.PublicKey, AppRequestKind.Continue, null, Now,
                SessionMode.RoomPseudonyms, member, A)
            : AppRequest.Create(session, B.PublicKey, AppRequestKind.Open, null, Now);
        var decoded = AppRequest.Decode(request.Encode());
        Assert.True(decoded.VerifySignature());
        Assert.Equal(request.Encode(), decoded.Encode());
        // Also holds for the short form, where both sides carry whatever Decode gives for the
        // missing fields.
        Assert.Equal((request.Mode, request.From, request.Member), (decoded.Mode, decoded.From, decoded.Member));
    }

    [Fact]
    public void ObjectHeaderRoundTrips()
    {
        var origin = RandomNumberGenerator.GetBytes(32);
        var first = ObjectHeader.First(SealedObjectId.FromOrigin(origin, A.PublicKey), A, 0, B.PublicKey, origin);
        // The next header is signed by A and carries two control entries.
        var next = first.Next(A, A.PublicKey, [new ControlEntry(1, B.PublicKey), new ControlEntry(0, A.PublicKey)]);
        var decoded = ObjectHeader.Decode(next.Encode());
        Assert.Equal(next.Hash, decoded.Hash);
        // Follows is checked against a separately decoded first header, so the link survives
        // encoding on both sides.
        Assert.True(decoded.Follows(ObjectHeader.Decode(first.Encode())));
    }

    [Theory]
    [InlineData(true)] [InlineData(false)]
    public void BotProfileListedAndUnlistedRoundTrip(bool listed)
    {
        // Create signs the draft with A; the Listed flag must survive the round trip either way.
        var profile = BotProfile.Create(new BotProfile
        {
            Id = UserA, Name = "Bot", Tags = ["games"], Listed = listed, Sequence = 3, IssuedAt = 9,
            Commands = [new BotCommand("roll", "Rolls", [new BotCommandOption("sides", "How many", true)])],
        }, A);
        var decoded = BotProfile.Decode(profile.Encode());
        Assert.True(decoded.VerifySignature());
        Assert.Equal(profile.Encode(), decoded.Encode());
        Assert.Equal(listed, decoded.Listed);
    }

    [Fact]
    public void SealedCopiesDecodeOpensTheDirectMessage()
    {
        using var encryption = EncryptionKeyPair.Generate();
        var device = DeviceCertificate.Create(B, B.PublicKey, encryption.PublicKey, Now);
        var room = SealedObjectId.FromOrigin(RandomNumberGenerator.GetBytes(32), A.PublicKey);
        var message = DirectMessage.Create(UserA, A, UserB, "sealed", Now);
        // One payload is sealed per device the filter accepts; the filter accepts the only device,
        // and Single checks that exactly one came back.
        var payload = SealedCopies.SealDirectMessage(room, message, [device], _ => true).Single();
        var carrier = new RoomEvent
        {
            Room = room, Author = UserA, AuthorDevice = A.PublicKey, Lamport = 1, Prev = [], SentAt = 1,
            Kind = RoomEventKind.SealedCopies, Payload = payload.Encode(),
        };
        // Opening needs the user pair, B's encryption key and B's device key, and must give back
        // the same encoded message.
        Assert.True(SealedCopies.TryOpenDirectMessage(carrier, (UserA, UserB), encryption, B.PublicKey, out var opened));
        Assert.Equal(message.Encode(), opened.Encode());
        // A payload cut short does not decode and reads as not for this device.
        Assert.False(SealedCopies.TryOpenDirectMessage(carrier with { Payload = payload.Encode()[..^1] },
            (UserA, UserB), encryption, B.PublicKey, out _));
    }

    [Fact]
    public void BadInputIsAFormatException()
    {
        using var session = SigningKeyPair.Generate();
        var origin = RandomNumberGenerator.GetBytes(32);
        // Each entry holds a valid encoding, its decoder and its size limit; int.MaxValue means no
        // limit is tested.
        var decoders = new (byte[] Good, Action<byte[]> Decode, int Max)[]
        {
            (DirectMessage.Create(UserA, A, UserB, "hi", Now).Encode(), d => DirectMessage.Decode(d), int.MaxValue),
            (AppRequest.Create(session, B.PublicKey, AppRequestKind.Open, null, Now).Encode(),
                d => AppRequest.Decode(d), AppRequest.MaxEncodedBytes),
            (ObjectHeader.First(SealedObjectId.FromOrigin(origin, A.PublicKey), A, 0, B.PublicKey, origin).Encode(),
                d => ObjectHeader.Decode(d), ObjectHeader.MaxEncodedLength),
            (BotProfile.Create(new BotProfile { Id = UserA, Name = "Bot", Sequence = 1, IssuedAt = 1 }, A).Encode(),
                d => BotProfile.Decode(d), BotProfile.MaxEncodedLength),
        };
        foreach (var (good, decode, max) in decoders)
        {
            // Dropping the last byte must raise FormatException, not another exception type.
            Assert.Throws<FormatException>(() => decode(good[..^1]));
            // A buffer one byte over the limit is refused whatever its content.
            if (max < int.MaxValue) Assert.Throws<FormatException>(() => decode(new byte[max + 1]));
        }

        // A direct message array of 7 fields is no version's.
        var payload = new CborWriter(CborConformanceMode.Canonical);
        payload.WriteStartArray(7);
        for (var i = 0; i < 7; i++) payload.WriteInt32(0);
        payload.WriteEndArray();
        // The payload is wrapped in the two byte-string envelope Decode expects, so the refusal
        // comes from the seven-field payload.
        var envelope = new CborWriter(CborConformanceMode.Canonical);
        envelope.WriteStartArray(2);
        envelope.WriteByteString(payload.Encode());
        envelope.WriteByteString([]);
        envelope.WriteEndArray();
        Assert.Throws<FormatException>(() => DirectMessage.Decode(envelope.Encode()));
    }
}
