using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;

namespace Jaw.Core.Identity;

/// <summary>
/// A user's signed statement that a device's signing key goes with a given encryption key,
/// so that peers can encrypt to that device on the user's behalf.
/// </summary>
public sealed record DeviceCertificate
{
    /// <summary>The v1 signature domain: <c>"jaw/device-cert/v1"</c>.</summary>
    public const string Domain = "jaw/device-cert/v1";

    /// <summary>The user that vouches for the device.</summary>
    public required UserId User { get; init; }

    /// <summary>The signing key of the device being vouched for.</summary>
    public required PublicKey DeviceKey { get; init; }

    /// <summary>The encryption key (1216-byte X-Wing public key) of that device — what others encrypt to.</summary>
    public required byte[] EncryptionKey { get; init; }

    /// <summary>When it was issued, in Unix seconds UTC.</summary>
    public required long IssuedAt { get; init; }

    /// <summary>The vouching <see cref="User"/>'s signature over the payload under <see cref="Domain"/>.</summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Issues a certificate, signed by the user's long-term key.</summary>
    public static DeviceCertificate Create(SigningKeyPair identity, PublicKey deviceKey, ReadOnlySpan<byte> encryptionKey, DateTimeOffset issuedAt)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(deviceKey);
        // The same length is required again in VerifySignature, so a decoded certificate with a
        // key of any other length is rejected there rather than by Decode.
        if (encryptionKey.Length != XWing.PublicKeyLength)
            throw new ArgumentException("Encryption keys are X-Wing public keys (1216 bytes).", nameof(encryptionKey));

        // The payload leaves out Signature, so the bytes signed here are the same bytes
        // VerifySignature rebuilds from the finished record.
        var unsigned = new DeviceCertificate
        {
            User = new UserId(identity.PublicKey),
            DeviceKey = deviceKey,
            EncryptionKey = encryptionKey.ToArray(),
            IssuedAt = issuedAt.ToUnixTimeSeconds(),
        };
        return unsigned with { Signature = identity.Sign(Records.RecordEncoding.SigningInput(Domain, unsigned.EncodePayload())) };
    }

    /// <summary>Verifies the certificate against <see cref="User"/>'s key.</summary>
    public bool VerifySignature() =>
        EncryptionKey.Length == XWing.PublicKeyLength
        && SigningKeyPair.Verify(User.Key, Records.RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>Serializes the certificate.</summary>
    public byte[] Encode() => Records.RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Parses a certificate. Signature validity is checked by <see cref="VerifySignature"/>.</summary>
    public static DeviceCertificate Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var (payload, signature) = Records.RecordEncoding.OpenEnvelope(data);
            var reader = Records.RecordEncoding.NewReader(payload);
            reader.ReadStartArray();
            var user = new UserId(new PublicKey(reader.ReadByteString()));
            var deviceKey = new PublicKey(reader.ReadByteString());
            // The length is not checked here; VerifySignature rejects a key that is not 1216
            // bytes.
            var encryptionKey = reader.ReadByteString();
            var issuedAt = reader.ReadInt64();
            reader.ReadEndArray();
            return new DeviceCertificate { User = user, DeviceKey = deviceKey, EncryptionKey = encryptionKey, IssuedAt = issuedAt, Signature = signature };
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            // Only these exception kinds are wrapped; a FormatException thrown inside the try
            // passes through as is.
            throw new FormatException("Malformed device certificate.", e);
        }
    }

    // [user, deviceKey, encryptionKey, issuedAt]
    private byte[] EncodePayload()
    {
        var writer = Records.RecordEncoding.NewWriter();
        // Field order and count are what the signature covers; changing either makes every
        // existing certificate fail to verify.
        writer.WriteStartArray(4);
        writer.WriteByteString(User.Key.Bytes);
        writer.WriteByteString(DeviceKey.Bytes);
        writer.WriteByteString(EncryptionKey);
        // Whole seconds only: Create drops any sub-second part of the issue time.
        writer.WriteInt64(IssuedAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}

/// <summary>
/// The set of devices a user currently has, signed by the user itself, with a sequence number
/// so that a newer list can displace an older one.
/// </summary>
public sealed record DeviceList : Records.ISignedRecord<UserId>
{
    /// <summary>The v1 signature domain: <c>"jaw/device-list/v1"</c>.</summary>
    public const string Domain = "jaw/device-list/v1";

    /// <summary>A user's list holds at most this many devices.</summary>
    public const int MaxDevices = 4;

    /// <summary>
    /// The user whose key signs the list; every certificate in it must name the same user.
    /// </summary>
    public required UserId Id { get; init; }

    /// <summary>Increases with each issuance; a higher sequence displaces a lower one.</summary>
    public required ulong Sequence { get; init; }

    public required long IssuedAt { get; init; }

    public required IReadOnlyList<DeviceCertificate> Devices { get; init; }

    /// <summary>
    /// Empty until Create signs the record; Decode takes it from the envelope.
    /// </summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Issues a list, signed by the user's long-term key.</summary>
    public static DeviceList Create(SigningKeyPair identity, IReadOnlyList<DeviceCertificate> devices, ulong sequence, DateTimeOffset issuedAt)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(devices);

        var unsigned = new DeviceList
        {
            Id = new UserId(identity.PublicKey),
            Sequence = sequence,
            IssuedAt = issuedAt.ToUnixTimeSeconds(),
            Devices = devices,
        };
        // Checked before signing, so Create never signs a list that VerifySignature would reject.
        if (!unsigned.ContentIsValid())
            throw new ArgumentException($"Device certificates must be valid, belong to this user, be unique, and number at most {MaxDevices}.", nameof(devices));

        return unsigned with { Signature = identity.Sign(Records.RecordEncoding.SigningInput(Domain, unsigned.EncodePayload())) };
    }

    /// <summary>
    /// Content is checked again on every call, including each certificate's signature, so one call
    /// does up to MaxDevices + 1 signature checks.
    /// </summary>
    public bool VerifySignature() => ContentIsValid() && SigningKeyPair.Verify(Id.Key, Records.RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    public byte[] Encode() => Records.RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>Parses a list. Signature validity is checked by <see cref="VerifySignature"/>.</summary>
    public static DeviceList Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var (payload, signature) = Records.RecordEncoding.OpenEnvelope(data);
            var reader = Records.RecordEncoding.NewReader(payload);
            reader.ReadStartArray();
            var id = new UserId(new PublicKey(reader.ReadByteString()));
            var sequence = reader.ReadUInt64();
            var issuedAt = reader.ReadInt64();
            // The declared count is checked before the array is allocated, so a large claimed
            // length fails before any space is set aside for it.
            var n = Records.RecordEncoding.ReadArrayLength(reader);
            if (n > MaxDevices) throw new FormatException("Too many devices.");
            var devices = new DeviceCertificate[n];
            // A malformed certificate raises FormatException from DeviceCertificate.Decode, which
            // the filter below does not catch, so it passes through unwrapped.
            for (var i = 0; i < n; i++) devices[i] = DeviceCertificate.Decode(reader.ReadByteString());
            // The first call closes the device array, the second the outer payload array.
            reader.ReadEndArray();
            reader.ReadEndArray();
            return new DeviceList { Id = id, Sequence = sequence, IssuedAt = issuedAt, Devices = devices, Signature = signature };
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed device list.", e);
        }
    }

    // At most MaxDevices certificates, each valid and issued by this user, with no device key repeated.
    private bool ContentIsValid() =>
        Devices.Count <= MaxDevices
        && Devices.All(d => d.User == Id && d.VerifySignature())
        && Devices.Select(d => d.DeviceKey).Distinct().Count() == Devices.Count;

    // [id, sequence, issuedAt, [certificate, ...]]
    private byte[] EncodePayload()
    {
        var writer = Records.RecordEncoding.NewWriter();
        writer.WriteStartArray(4);
        writer.WriteByteString(Id.Key.Bytes);
        writer.WriteUInt64(Sequence);
        writer.WriteInt64(IssuedAt);
        writer.WriteStartArray(Devices.Count);
        foreach (var device in Devices)
            writer.WriteByteString(device.Encode());
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }
}

/// <summary>The policy for choosing which devices a message to a user is encrypted to.</summary>
public static class EncryptionTargets
{
    /// <summary>
    /// The devices a message addressed to <paramref name="user"/> should be encrypted to: the
    /// user's whole device list when one is at hand and valid, otherwise none — the caller
    /// falls back to the user key itself.
    /// </summary>
    /// <returns>The devices to encrypt to. Empty means "use the user key".</returns>
    public static IReadOnlyList<DeviceCertificate> For(UserId user, DeviceList? list)
    {
        ArgumentNullException.ThrowIfNull(user);
        // A valid list with no devices also yields empty, which the caller reads as "use the user
        // key", just as for a missing, foreign or unverified list.
        return list != null && list.Id == user && list.VerifySignature()
            // A valid list for this user.
            ? list.Devices
            : [];
    }
}
