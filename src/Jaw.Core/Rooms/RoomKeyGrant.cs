namespace Jaw.Core.Rooms;

using System;
using System.Collections.Generic;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;

/// <summary>
/// A message granting a room's epoch keys to one device in-band, sealed directly to that
/// device and signed by a device key a current administrator of the room holds — the
/// administrator being proven by the carried <see cref="CreateEvent"/>, the room's own
/// founding event, together with the admin events that put it there. No account server
/// vouches for the recipient's own key either; the recipient believes its own key, and
/// acts on this grant only once it has closed the room, replayed its log and judged the
/// roster from the signed events inside.
/// </summary>
public sealed partial record RoomKeyGrant
{
    /// <summary>The signing domain of a version one grant, kept for compatibility.</summary>
    public const string Domain = "jaw/room-key-grant/v1";

    /// <summary>
    /// The signing domain of a version two grant, which carries the room's control seed —
    /// under its own domain, so the two never gain or lose fields under one another's
    /// signatures.
    /// </summary>
    public const string DomainV2 = "jaw/room-key-grant/v2";

    /// <summary>The length of a control seed's key material.</summary>
    public const int ControlSeedLength = 32;

    /// <summary>The domain-separation label used when the grant is sealed.</summary>
    public const string SealInfo = "jaw/room-grant/v1";

    /// <summary>The most epochs one grant may carry — a room's whole history, bounded.</summary>
    public const int MaxEpochs = 256;

    /// <summary>The most hosts one grant may name — a deliberate cap, not ever large.</summary>
    public const int MaxHosts = 16;

    /// <summary>The most bytes one sealed grant may be, checked before any AEAD work.</summary>
    public const int MaxSealedLength = 49152;

    /// <summary>
    /// The signing domain this grant is signed under — version one or two, by whether it
    /// carries a <see cref="ControlSeed"/>.
    /// </summary>
    private string SigningDomain => IsV2 ? DomainV2 : Domain;

    /// <summary>
    /// Whether this grant is version two — it carries the room's <see cref="ControlSeed"/>,
    /// so it may let its grantee act for the room; a version one grant never may.
    /// </summary>
    public bool IsV2 => ControlSeed != null;

    /// <summary>The room whose epochs are granted.</summary>
    public required SealedObjectId Room { get; init; }

    /// <summary>The room's epoch keys the grantee lacks.</summary>
    public required IReadOnlyList<EpochKey> Epochs { get; init; }

    /// <summary>
    /// The encoded body of the room's founding event, carried so the grantee reads the
    /// room's origin without ever touching the server — each epoch it holds is tied to
    /// that origin by its own tag before it is trusted, and first claims are judged from
    /// it alone.
    /// </summary>
    public required byte[] CreateEvent { get; init; }

    /// <summary>The room's current hosts — nodes for the grantee to cache objects from.</summary>
    public required IReadOnlyList<NodeId> Hosts { get; init; }

    /// <summary>The user the epochs are for.</summary>
    public required UserId Grantee { get; init; }

    /// <summary>The device the epochs are sealed to.</summary>
    public required PublicKey GranteeDevice { get; init; }

    /// <summary>The user granting.</summary>
    public required UserId Granter { get; init; }

    /// <summary>The device whose key signed this grant.</summary>
    public required PublicKey GranterDevice { get; init; }

    /// <summary>The moment the grant was made, in Unix milliseconds.</summary>
    public required long SentAt { get; init; }

    /// <summary>
    /// The room's control seed, for a version two grant to a grantee made an
    /// administrator; null for a version one grant and for a version two grant to one who
    /// will not administer — a zero-writer member of the room, sending rather than
    /// sealing, never receives it.
    /// </summary>
    public byte[]? ControlSeed { get; init; }

    /// <summary>The raw Ed25519 signature over the domain-separated payload.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>
    /// Returns <paramref name="draft"/> with the granter device's signature applied;
    /// <paramref name="draft"/>'s own signature is ignored.
    /// </summary>
    public static RoomKeyGrant Create(RoomKeyGrant draft, SigningKeyPair granterDevice)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(granterDevice);

        // Limits are enforced at signing time, so no signed grant can carry zero epochs, more than
        // the epoch or host caps, or a seed of the wrong length. The draft must also name the very
        // key that signs it, or verification would check against a different key.
        if (draft.GranterDevice != granterDevice.PublicKey || draft.Epochs.Count > MaxEpochs
            || draft.Epochs.Count == 0 || draft.Hosts.Count > MaxHosts
            || draft.ControlSeed is { } seed && seed.Length != ControlSeedLength)
        {
            throw new ArgumentException("Bad grant.", nameof(draft));
        }

        // The domain is picked from the seed's presence, so adding or removing a seed changes the
        // domain as well as the payload and an old signature no longer verifies.
        return draft with { Signature = granterDevice.Sign(RecordEncoding.SigningInput(draft.SigningDomain, draft.EncodePayload())) };
    }

    /// <summary>
    /// Whether <see cref="Signature"/> is the granter device's own signature over this
    /// grant — and whether its seed, if it carries one, is seed-sized. Anything else a
    /// grant carries, including the room's authority, is judged downstream.
    /// </summary>
    public bool VerifySignature() => (ControlSeed is not { } seed || seed.Length == ControlSeedLength)
        && SigningKeyPair.Verify(GranterDevice, RecordEncoding.SigningInput(SigningDomain, EncodePayload()), Signature);

    /// <summary>The room's founding event, decoded and bound to the room it was asked for.</summary>
    public RoomEvent? VerifiedCreateEvent()
    {
        try
        {
            RoomEvent create = RoomEvent.Decode(CreateEvent);
            // The event must be a Create for this room, its id must derive from its own author and
            // nonce, and its signature must hold. Otherwise a carried event could claim another
            // room's origin.
            return create.Kind == RoomEventKind.Create && create.Room == Room
                && SealedObjectId.Derive(create.Author, create.Nonce) == Room && create.VerifySignature()
                    ? create
                    : null;
        }
        catch (FormatException)
        {
            // A malformed event produces null rather than an exception, so callers treat an
            // unreadable origin the same way as an unbound one.
            return null;
        }
    }

    /// <summary>
    /// Seals this grant to <paramref name="granteeDevice"/> — the certified device the
    /// epochs were encrypted for, not merely any holder of its key.
    /// </summary>
    public byte[] Seal(DeviceCertificate granteeDevice)
    {
        ArgumentNullException.ThrowIfNull(granteeDevice);
        return Seal(granteeDevice.DeviceKey, granteeDevice.EncryptionKey);
    }

    /// <summary>
    /// Seals this signed grant with an X25519 sealed box keyed to the recipient's own
    /// published encryption key — never derived from its signing key. Only the recipient's
    /// own device key may open what this returns.
    /// </summary>
    public byte[] Seal(PublicKey granteeDevice, byte[] encryptionKey)
    {
        ArgumentNullException.ThrowIfNull(granteeDevice);
        ArgumentNullException.ThrowIfNull(encryptionKey);
        // The grantee's device key is passed as context to the sealed box, so a box sealed for one
        // device does not open under another device's key, even one that shares the encryption
        // key.
        return SealedBox.Seal(encryptionKey, RecordEncoding.Envelope(EncodePayload(), Signature), SealInfo, granteeDevice.Bytes);
    }

    /// <summary>
    /// The grant as a self-contained record — payload, then signature wrapped in the
    /// standard rule-1 CBOR envelope, with no sealed-box layer around it.
    /// </summary>
    public byte[] EncodeSigned() => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>
    /// Decodes <paramref name="signedObject"/>'s envelope, requires the grantee device
    /// field to equal <paramref name="ownDeviceKey"/> and the granter device's signature
    /// to verify against it — offering the parsed grant as <paramref name="grant"/>
    /// only when both hold.
    /// </summary>
    public static bool TryDecodeSigned(
        byte[] signedObject,
        PublicKey ownDeviceKey,
        out RoomKeyGrant? grant)
    {
        ArgumentNullException.ThrowIfNull(signedObject);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);

        grant = null;

        try
        {
            RoomKeyGrant decoded = Decode(signedObject);
            // The grantee check comes before the signature check. A validly signed grant meant for
            // a different device is refused, so it cannot be forwarded and accepted elsewhere.
            if (decoded.GranteeDevice != ownDeviceKey || !decoded.VerifySignature())
            {
                return false;
            }

            grant = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Opens a sealed grant with our own X25519 encryption key, decodes its envelope,
    /// requires the grantee device field to equal <paramref name="ownDeviceKey"/>, and
    /// verifies the granter device's signature against it — offering the parsed grant as
    /// <paramref name="grant"/> only when all of those hold.
    /// </summary>
    public static bool TryOpen(
        EncryptionKeyPair ownEncryption,
        PublicKey ownDeviceKey,
        ReadOnlySpan<byte> sealedGrant,
        out RoomKeyGrant? grant)
    {
        ArgumentNullException.ThrowIfNull(ownEncryption);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);

        grant = null;

        // Oversized input is refused before any decryption, which caps the work spent on data that
        // cannot be a legitimate grant.
        if (sealedGrant.Length > MaxSealedLength)
        {
            return false;
        }

        // The label and our own device key here must match what Seal used, or an honest grant will
        // not open.
        if (!SealedBox.TryOpen(ownEncryption, sealedGrant, SealInfo, ownDeviceKey.Bytes, out byte[] payload))
        {
            return false;
        }

        try
        {
            RoomKeyGrant decoded = Decode(payload);
            // Opening the box proves only that the grant was sealed to our key. This check also
            // requires the signed grantee field to name this device and the granter's signature to
            // hold.
            if (decoded.GranteeDevice != ownDeviceKey || !decoded.VerifySignature())
            {
                return false;
            }

            grant = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    /// <summary>
    /// Reads a signed grant as <see cref="EncodeSigned"/> wrote it: 9 fields, or 10 with a
    /// control seed. Grantee and signature are checked by the callers.
    /// </summary>
    private static RoomKeyGrant Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            (byte[] payload, byte[] signature) = RecordEncoding.OpenEnvelope(data);
            CborReader reader = RecordEncoding.NewReader(payload);
            // Any count other than 10 is read as v1, and the final ReadEndArray rejects a count
            // that matches neither.
            bool v2 = RecordEncoding.ReadArrayLength(reader) == 10;
            SealedObjectId room = new(reader.ReadByteString());
            int epochCount = RecordEncoding.ReadArrayLength(reader);
            // The caps Create keeps are checked before allocating, so a forged count cannot force
            // a large list.
            if (epochCount > MaxEpochs)
            {
                throw new FormatException("Too many epochs.");
            }

            List<EpochKey> epochs = new(epochCount);
            for (int i = 0; i < epochCount; i++)
            {
                epochs.Add(EpochKey.Read(reader));
            }

            reader.ReadEndArray();
            byte[] createEvent = reader.ReadByteString();
            int hostCount = RecordEncoding.ReadArrayLength(reader);
            if (hostCount > MaxHosts)
            {
                throw new FormatException("Too many hosts.");
            }

            List<NodeId> hosts = new(hostCount);
            for (int i = 0; i < hostCount; i++)
            {
                hosts.Add(new NodeId(new PublicKey(reader.ReadByteString())));
            }

            reader.ReadEndArray();
            RoomKeyGrant grant = new()
            {
                Room = room, Epochs = epochs, CreateEvent = createEvent, Hosts = hosts,
                Grantee = new UserId(new PublicKey(reader.ReadByteString())),
                GranteeDevice = new PublicKey(reader.ReadByteString()),
                Granter = new UserId(new PublicKey(reader.ReadByteString())),
                GranterDevice = new PublicKey(reader.ReadByteString()),
                SentAt = reader.ReadInt64(),
                ControlSeed = v2 ? reader.ReadByteString() : null,
                Signature = signature,
            };
            reader.ReadEndArray();
            return grant;
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed room key grant.", e);
        }
    }

    private byte[] EncodePayload()
    {
        CborWriter writer = RecordEncoding.NewWriter();
        // The array holds 10 fields with a seed and 9 without. Together with the domain switch,
        // this keeps a v1 and a v2 encoding from ever being read as each other.
        writer.WriteStartArray(IsV2 ? 10 : 9);
        writer.WriteByteString(Room.Bytes);
        writer.WriteStartArray(Epochs.Count);
        foreach (EpochKey epoch in Epochs)
        {
            epoch.Write(writer);
        }

        writer.WriteEndArray();
        writer.WriteByteString(CreateEvent);
        writer.WriteStartArray(Hosts.Count);
        foreach (NodeId host in Hosts)
        {
            writer.WriteByteString(host.Key.Bytes);
        }

        writer.WriteEndArray();
        writer.WriteByteString(Grantee.Key.Bytes);
        writer.WriteByteString(GranteeDevice.Bytes);
        writer.WriteByteString(Granter.Key.Bytes);
        writer.WriteByteString(GranterDevice.Bytes);
        writer.WriteInt64(SentAt);
        // The seed goes last, so the first nine fields are laid out the same in both versions.
        if (ControlSeed is { } seed)
        {
            writer.WriteByteString(seed);
        }

        writer.WriteEndArray();
        return writer.Encode();
    }
}
