/*
 * Builds room records in Core, signs or seals them, and reads them back: listings in both forms,
 * key grants, state bundles and history requests. Each sealed record must open for the device it
 * was sealed to and re-encode to the same signed bytes, and its signed form must be refused when
 * checked against the wrong device or with a changed signature. CreatorKey makes the room,
 * OwnerKey belongs to a user the creator grants ownership, Granter writes the grants, bundles and
 * request, and Grantee with GranteeEnc receives them.
 */
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Rooms;

namespace Jaw.Tests.Core;

public class DecoderTestsB
{
    private static readonly SigningKeyPair CreatorKey = SigningKeyPair.Generate(), OwnerKey = SigningKeyPair.Generate();
    private static readonly SigningKeyPair Granter = SigningKeyPair.Generate(), Grantee = SigningKeyPair.Generate();
    private static readonly EncryptionKeyPair GranteeEnc = EncryptionKeyPair.Generate();
    private static readonly UserId Creator = new(CreatorKey.PublicKey), Owner = new(OwnerKey.PublicKey);
    /// <summary>
    /// One room id and nonce, made from the creator's key, shared by every test.
    /// </summary>
    private static readonly (SealedObjectId Id, byte[] Nonce) Room = SealedObjectId.New(Creator, CreatorKey.PublicKey);

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void ListingReadsBackV1AndV2(bool v2)
    {
        RoomListing draft = new()
        {
            Id = Room.Id, Creator = Creator, Nonce = Room.Nonce, Kind = RoomKind.SingleChannel, Name = "n", Topic = "t",
            Description = "d", Tags = ["a", "b"], Members = 3, Hosts = [new NodeId(Granter.PublicKey)], Sequence = 7, IssuedAt = 9,
        };
        // A grant from the creator to Owner, signed with CreatorKey; the v2 listing carries it as
        // its proof.
        RoomOwnershipRecord proof = RoomOwnershipRecord.Sign(new RoomOwnershipRecord
        {
            Room = Room.Id, Creator = Creator, Nonce = Room.Nonce, Change = OwnershipChange.Grant,
            Author = Creator, Target = Owner, At = 1,
        }, CreatorKey);
        // The v2 listing is signed by the owner and adds a 3-byte picture reference; the v1
        // listing is signed by the creator.
        RoomListing signed = v2
            ? RoomListing.CreateBy(draft with { Picture = PictureRef.For([1, 2, 3]) }, Owner, [proof], OwnerKey)
            : RoomListing.Create(draft, CreatorKey);

        RoomListing back = RoomListing.Decode(signed.Encode());

        Assert.True(back.VerifySignature());
        Assert.Equal(signed.Encode(), back.Encode());
        Assert.Equal(v2, back.IsV2);
        // Picture?.Length is null on v1, which has no picture, and 3 on v2.
        Assert.Equal(v2 ? 3 : null, back.Picture?.Length);
    }

    [Theory]
    [InlineData(false)]
    [InlineData(true)]
    public void KeyGrantOpensOnlyForItsDevice(bool withSeed)
    {
        // Two epochs, the second tied to channel "ch"; whether ControlSeed is set decides IsV2 on
        // the way back.
        RoomKeyGrant grant = RoomKeyGrant.Create(new RoomKeyGrant
        {
            Room = Room.Id, Epochs = [EpochKey.Generate(0), EpochKey.Generate(1, EpochKind.Messages, "ch")], CreateEvent = [1, 2],
            Hosts = [new NodeId(Granter.PublicKey)], Grantee = new UserId(Grantee.PublicKey), GranteeDevice = Grantee.PublicKey,
            Granter = new UserId(Granter.PublicKey), GranterDevice = Granter.PublicKey, SentAt = 5,
            ControlSeed = withSeed ? new byte[RoomKeyGrant.ControlSeedLength] : null,
        }, Granter);

        // Sealed to the grantee's device and encryption keys and opened with the matching private
        // encryption key.
        Assert.True(RoomKeyGrant.TryOpen(GranteeEnc, Grantee.PublicKey, grant.Seal(Grantee.PublicKey, GranteeEnc.PublicKey), out RoomKeyGrant? back));
        Assert.Equal(grant.EncodeSigned(), back!.EncodeSigned());
        Assert.Equal(withSeed, back.IsV2);
        Assert.Equal("ch", back.Epochs[1].Channel);
        // The same signed grant read by another device is refused.
        Assert.False(RoomKeyGrant.TryDecodeSigned(grant.EncodeSigned(), Granter.PublicKey, out _));
    }

    [Fact]
    public void StateBundleOpensAndRefusesATamperedSignature()
    {
        RoomStateBundle bundle = RoomStateBundle.Create(new RoomStateBundle
        {
            Room = Room.Id, Part = 1, Parts = 2, Events = [[1], [2, 3]], Grantee = new UserId(Grantee.PublicKey),
            GranteeDevice = Grantee.PublicKey, Granter = new UserId(Granter.PublicKey), GranterDevice = Granter.PublicKey, SentAt = 5,
        }, Granter);

        Assert.True(RoomStateBundle.TryOpen(GranteeEnc, Grantee.PublicKey, bundle.Seal(Grantee.PublicKey, GranteeEnc.PublicKey), out RoomStateBundle? back));
        Assert.Equal(bundle.EncodeSigned(), back!.EncodeSigned());
        // Cloned so flipping a bit does not also change the bundle's own signature array.
        byte[] bad = (byte[])bundle.Signature.Clone();
        bad[0] ^= 1;
        // Checked against the grantee's device key, which the untampered bundle opens with, so
        // only the flipped bit can cause the refusal.
        Assert.False(RoomStateBundle.TryDecodeSigned((bundle with { Signature = bad }).EncodeSigned(), Grantee.PublicKey, out _));
    }

    [Fact]
    public void HistoryRequestOpensOnlyForItsResponder()
    {
        RoomHistoryRequest request = RoomHistoryRequest.Create(new RoomHistoryRequest
        {
            Room = Room.Id, Channel = "general", Before = 100, RequestId = RoomHistoryRequest.NewRequestId(),
            Asker = new UserId(Granter.PublicKey), AskerDevice = Granter.PublicKey, Responder = new UserId(Grantee.PublicKey),
            ResponderDevice = Grantee.PublicKey, SentAt = 5,
        }, Granter);
        // The request is sealed from the responder's device certificate rather than from loose
        // keys.
        DeviceCertificate responder = new()
        {
            User = new UserId(Grantee.PublicKey), DeviceKey = Grantee.PublicKey, EncryptionKey = GranteeEnc.PublicKey, IssuedAt = 1,
        };

        Assert.True(RoomHistoryRequest.TryOpen(GranteeEnc, Grantee.PublicKey, request.Seal(responder), out RoomHistoryRequest? back));
        Assert.Equal(request.EncodeSigned(), back!.EncodeSigned());
        // The signed request checked against the asker's own device key is refused.
        Assert.False(RoomHistoryRequest.TryDecodeSigned(request.EncodeSigned(), Granter.PublicKey, out _));
    }
}
