using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>
/// A room's signed entry in a directory. Creators list; servers advertise.
///
/// v1 ("jaw/room-listing/v1") is the creator's own claim and says so in its
/// domain: <see cref="Creator"/> signed it with the identity key, and there is no
/// <see cref="Publisher"/>. v2 ("jaw/room-listing/v2") lets an owner publish it on
/// the room's behalf: <see cref="Publisher"/> is the owner identity, <see cref="Picture"/>
/// is the channel image (absent from v1), and <see cref="Proof"/> carries the
/// RoomOwnershipRecords that show the publisher owns the room. <see cref="PublisherDevice"/>
/// signs a v2 listing.
/// </summary>
public sealed partial record RoomListing : ISignedRecord<SealedObjectId>
{
    public const string Domain = "jaw/room-listing/v1";
    public const string DomainV2 = "jaw/room-listing/v2";
    public const int MaxHosts = 16;
    /// <summary>
    /// With MaxHosts at 16, a listing may carry at most 8 ownership proofs.
    /// </summary>
    public const int MaxProof = MaxHosts / 2;

    public required SealedObjectId Id { get; init; }
    public required UserId Creator { get; init; }
    public required byte[] Nonce { get; init; }
    public required RoomKind Kind { get; init; }
    public required string Name { get; init; }
    public required string Topic { get; init; }

    /// <summary>Markdown. Empty means the creator wrote none.</summary>
    public string Description { get; init; } = "";

    /// <summary>The room's tags, checked by RoomTags.AreValid.</summary>
    public IReadOnlyList<string> Tags { get; init; } = [];

    public required int Members { get; init; }
    public required IReadOnlyList<NodeId> Hosts { get; init; }

    /// <summary>The channel's image. Only a v2 listing has one.</summary>
    public PictureRef? Picture { get; init; }

    /// <summary>The identity that publishes this listing. Absent on v1, where the creator publishes.</summary>
    public UserId? Publisher { get; init; }

    /// <summary>
    /// The device of publisher that signed this listing. Present exactly when v2.
    /// </summary>
    public PublicKey? PublisherDevice { get; init; }

    /// <summary>The RoomOwnershipRecords that prove the publisher owns the room; absent on v1.</summary>
    public IReadOnlyList<RoomOwnershipRecord> Proof { get; init; } = [];

    public required ulong Sequence { get; init; }
    public required long IssuedAt { get; init; }

    /// <summary>
    /// This stays empty until Create or CreateBy signs the listing. It is left out of the payload
    /// and only joined to it in Encode.
    /// </summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Whether a publisher speaks for this channel rather than its creator.</summary>
    public bool IsV2 => Publisher is not null;

    /// <summary>Publisher, or Creator when v1: the identity a directory reports a channel as owned by.</summary>
    public UserId PublishedBy => Publisher ?? Creator;

    public static RoomListing Create(RoomListing draft, SigningKeyPair creatorIdentity)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(creatorIdentity);

        // A picture needs a v2 encoding to be signed at all, since EncodePayload writes Picture
        // only when IsV2.
        if (draft.IsV2 || draft.Picture is not null)
            throw new ArgumentException("A v1 listing has no publisher or picture: use CreateBy.", nameof(draft));

        // The signature covers the domain and the payload, so a v1 signature cannot pass as a v2
        // one, nor the reverse.
        return (draft with { Signature = creatorIdentity.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())) });
    }

    /// <summary>Signs a v2 listing as an owner, with <paramref name="proof"/> as its proof of ownership.</summary>
    public static RoomListing CreateBy(RoomListing draft, UserId owner, IReadOnlyList<RoomOwnershipRecord> proof, SigningKeyPair device)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(owner);
        ArgumentNullException.ThrowIfNull(proof);
        ArgumentNullException.ThrowIfNull(device);

        // Publisher, device and proof go into the draft before signing, because EncodePayload only
        // writes the v2 fields once Publisher is set. Signing the draft itself would leave them
        // unsigned.
        RoomListing v2 = draft with { Publisher = owner, PublisherDevice = device.PublicKey, Proof = proof };
        return (v2 with { Signature = device.Sign(RecordEncoding.SigningInput(DomainV2, v2.EncodePayload())) });
    }

    /// <summary>
    /// Whether every field is within bounds, <see cref="Id"/> derives from <see cref="Creator"/>
    /// and <see cref="Nonce"/>, and <see cref="Signature"/> is the signing key's. On v2 the
    /// publisher must either be the creator with no proof, or hold proof of ownership of the
    /// room. Whether the signing device belongs to the publisher is checked by
    /// <see cref="IsAuthorizedBy"/>.
    /// </summary>
    public bool VerifySignature()
    {
        // Bounds are checked before any hashing or signature verification, so oversized listings
        // are rejected cheaply.
        if (Name.Length > RoomEvent.MaxNameLength || Topic.Length > RoomEvent.MaxTopicLength || Description.Length > RoomTags.MaxDescriptionLength ||
            !RoomTags.AreValid(Tags) || Hosts.Count > MaxHosts || Proof.Count > MaxProof)
            return false;

        // A picture must declare a positive size of at most 37888 and a 32-byte hash.
        if (Picture is { } picture &&
            (picture.Length is <= 0 or > 37888 || picture.Hash.Length != 32))
            return false;
        // This binds the listing to its creator. A listing copied under another creator or nonce
        // fails here before any signature work.
        if (SealedObjectId.Derive(Creator, Nonce) != Id)
            return false;

        // A v1 listing must carry none of the v2 fields, and it verifies only against the
        // creator's identity key under the v1 domain.
        if (!IsV2)
            return Picture is null && Proof.Count == 0 && PublisherDevice is null
                && SigningKeyPair.Verify(Creator.Key, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

        // A v2 listing without a signing device is rejected rather than treated as v1.
        if (PublisherDevice is not { } device) return false;
        // When the publisher is the creator, the listing must carry no proof. Any other publisher
        // must present RoomOwnershipRecords that prove ownership of this room's Id.
        if (Publisher == Creator ? Proof.Count != 0 : !RoomOwnershipRecord.IsProofOfOwnership(Id, Publisher, Proof)) return false;
        return SigningKeyPair.Verify(device, RecordEncoding.SigningInput(DomainV2, EncodePayload()), Signature);
    }

    /// <summary>
    /// Whether <see cref="PublisherDevice"/> is allowed to publish under <see cref="Publisher"/>
    /// according to <paramref name="devices"/>, the caller's known device list of publisher.
    /// Always true for a v1 listing, whose creator signs under its own key.
    /// </summary>
    public bool IsAuthorizedBy(DeviceList devices)
        => !IsV2
           || PublisherDevice == Publisher!.Key
           || EncryptionTargets.For(Publisher, devices).Any(d => d.DeviceKey == PublisherDevice);

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>
    /// Reads a listing as Encode wrote it: 12 fields for v1, 16 for v2. Only the shape is read
    /// here; bounds, proof and signature are left to <see cref="VerifySignature"/>.
    /// </summary>
    public static RoomListing Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            (byte[] payload, byte[] signature) = RecordEncoding.OpenEnvelope(data);
            CborReader r = RecordEncoding.NewReader(payload);
            // Any count other than 16 is read as v1, and the final ReadEndArray rejects a count
            // that matches neither.
            bool v2 = RecordEncoding.ReadArrayLength(r) == MaxHosts;
            SealedObjectId id = new(r.ReadByteString());
            UserId creator = new(new PublicKey(r.ReadByteString()));
            byte[] nonce = r.ReadByteString();
            RoomKind kind = (RoomKind)r.ReadUInt32();
            string name = r.ReadTextString(), topic = r.ReadTextString(), description = r.ReadTextString();
            List<string> tags = [];
            for (int n = RecordEncoding.ReadArrayLength(r); n > 0; n--) tags.Add(r.ReadTextString());
            r.ReadEndArray();
            int members = r.ReadInt32();
            List<NodeId> hosts = [];
            for (int n = RecordEncoding.ReadArrayLength(r); n > 0; n--) hosts.Add(new NodeId(new PublicKey(r.ReadByteString())));
            r.ReadEndArray();
            PictureRef? picture = null;
            UserId? publisher = null;
            PublicKey? device = null;
            List<RoomOwnershipRecord> proof = [];
            if (v2)
            {
                // The picture is read raw rather than through PictureRef.ReadOptional, so one out of
                // bounds fails VerifySignature instead of the whole read.
                if (r.PeekState() == CborReaderState.Null) r.ReadNull();
                else
                {
                    r.ReadStartArray();
                    picture = new PictureRef(r.ReadByteString(), r.ReadInt32());
                    r.ReadEndArray();
                }
                publisher = new UserId(new PublicKey(r.ReadByteString()));
                device = new PublicKey(r.ReadByteString());
                for (int n = RecordEncoding.ReadArrayLength(r); n > 0; n--) proof.Add(RoomOwnershipRecord.Decode(r.ReadByteString()));
                r.ReadEndArray();
            }
            ulong sequence = r.ReadUInt64();
            long issuedAt = r.ReadInt64();
            r.ReadEndArray();
            return new RoomListing
            {
                Id = id, Creator = creator, Nonce = nonce, Kind = kind, Name = name, Topic = topic,
                Description = description, Tags = tags, Members = members, Hosts = hosts, Picture = picture,
                Publisher = publisher, PublisherDevice = device, Proof = proof, Sequence = sequence,
                IssuedAt = issuedAt, Signature = signature,
            };
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed room listing.", e);
        }
    }

    private byte[] EncodePayload()
    {
        CborWriter w = RecordEncoding.NewWriter();
        // A v2 array holds 16 items: the 12 of v1 plus picture, publisher, device and proof. A v1
        // payload stays 12 items, so its encoding is unaffected by the v2 fields.
        w.WriteStartArray(IsV2 ? MaxHosts : 12);
        w.WriteByteString(Id.Bytes);
        w.WriteByteString(Creator.Key.Bytes);
        w.WriteByteString(Nonce);
        // Kind is written as its unsigned numeric value, so renumbering RoomKind changes existing
        // signatures.
        w.WriteUInt32((uint)Kind);
        w.WriteTextString(Name);
        w.WriteTextString(Topic);
        w.WriteTextString(Description);
        w.WriteStartArray(Tags.Count);
        foreach (string tag in Tags) w.WriteTextString(tag);
        w.WriteEndArray();
        w.WriteInt32(Members);
        w.WriteStartArray(Hosts.Count);
        foreach (NodeId host in Hosts) w.WriteByteString(host.Key.Bytes);
        w.WriteEndArray();
        if (IsV2)
        {
            // Null keeps the later fields at fixed positions when there is no picture.
            if (Picture is { } picture) picture.Write(w);
            else w.WriteNull();

            w.WriteByteString(Publisher!.Key.Bytes);
            // This throws rather than writing nothing, which would shift every later field.
            w.WriteByteString((PublisherDevice ?? throw new InvalidOperationException("A v2 listing names the signing device.")).Bytes);
            w.WriteStartArray(Proof.Count);
            // Each proof is embedded as its full encoded record, so the listing's signature also
            // covers the proofs' own signatures.
            foreach (RoomOwnershipRecord proof in Proof) w.WriteByteString(proof.Encode());
            w.WriteEndArray();
        }
        w.WriteUInt64(Sequence);
        w.WriteInt64(IssuedAt);
        w.WriteEndArray();
        return w.Encode();
    }
}
