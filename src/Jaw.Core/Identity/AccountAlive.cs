using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Identity;

/// <summary>
/// Proof an account is still in use, signed by one of its devices and stored on the
/// directory.
/// </summary>
/// <remarks>
/// An account that goes nowhere costs the network forever: the directory has to keep answering
/// for it, and a username taken by one is a username nobody else can have. A device sends one
/// a day, and an account that lets the proof lapse for 30 days counts as unused.
/// When the proof was issued is a signed field of its own rather than the time the bytes got
/// there.
/// </remarks>
public sealed record AccountAlive : ISignedRecord<UserId>
{
    /// <summary>The signing domain of a keep-alive; distinct from every other record.</summary>
    public const string Domain = "jaw/account-alive/v1";

    /// <summary>The largest a keep-alive may be. Small, so a directory forced to ingest many
    /// costs little.</summary>
    public const int MaxEncodedLength = 2 * 1024;

    /// <summary>The account in use.</summary>
    public required UserId Id { get; init; }

    /// <summary>The device doing the telling. Its certificate has to be valid and name this
    /// account.</summary>
    public required DeviceCertificate Device { get; init; }

    /// <summary>When the proof was issued, in unix milliseconds as the device tells it.</summary>
    public required ulong Sequence { get; init; }

    /// <summary>When the proof was issued, in whole seconds as the device tells it.</summary>
    public required long IssuedAt { get; init; }

    /// <summary>
    /// Empty until Create signs the payload; it is not part of what gets signed.
    /// </summary>
    public byte[] Signature { get; init; } = [];

    /// <summary>Creates a keep-alive, signed by a device of the account.</summary>
    public static AccountAlive Create(SigningKeyPair deviceKey, DeviceCertificate certificate, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(deviceKey);
        ArgumentNullException.ThrowIfNull(certificate);
        // A certificate for another device would make the signature fail every check, so the
        // mismatch is refused here.
        if (certificate.DeviceKey != deviceKey.PublicKey)
            throw new ArgumentException("The certificate must be for this device.", nameof(certificate));

        // Both fields come from the same clock reading, for example 1,700,000,000,123 ms and
        // 1,700,000,000 s.
        var alive = new AccountAlive
        {
            Id = certificate.User,
            Device = certificate,
            Sequence = (ulong)now.ToUnixTimeMilliseconds(),
            IssuedAt = now.ToUnixTimeSeconds(),
        };
        // The domain prefix keeps this signature from being valid as any other kind of record.
        return alive with { Signature = deviceKey.Sign(RecordEncoding.SigningInput(Domain, alive.EncodePayload())) };
    }

    /// <summary>
    /// The certificate has to name this account and carry a good signature before the device key is
    /// trusted.
    /// </summary>
    public bool VerifySignature()
        => Device.User == Id
           && Device.VerifySignature()
           && SigningKeyPair.Verify(Device.DeviceKey, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>
    /// The payload is re-encoded here, so it must come out byte for byte the same as when it was
    /// signed.
    /// </summary>
    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static AccountAlive Decode(ReadOnlyMemory<byte> data)
    {
        // Size is checked before any of it is parsed, so an oversized record never reaches
        // the parser at all.
        if (data.Length > MaxEncodedLength) throw new FormatException("Keep-alive too large.");
        try
        {
            // Parsing failures from inside the envelope are turned into a FormatException by the
            // catch below.
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            // The field count must match the four that EncodePayload writes.
            if (RecordEncoding.ReadArrayLength(reader) != 4)
                throw new FormatException("Malformed keep-alive.");

            var alive = new AccountAlive
            {
                Id = new UserId(new PublicKey(reader.ReadByteString())),
                Device = DeviceCertificate.Decode(reader.ReadByteString()),
                Sequence = reader.ReadUInt64(),
                IssuedAt = reader.ReadInt64(),
                Signature = signature,
            };
            reader.ReadEndArray();
            // Nothing may follow the array, so only one byte form of a record decodes.
            if (reader.BytesRemaining != 0)
                throw new FormatException("Trailing bytes after the keep-alive.");
            return alive;
        }
        catch (Exception ex) when (ex is CborContentException or InvalidOperationException or ArgumentException or OverflowException)
        {
            // Callers only ever see a FormatException for bad input, whatever the parser raised
            // underneath.
            throw new FormatException("Malformed keep-alive.", ex);
        }
    }

    private byte[] EncodePayload()
    {
        var writer = RecordEncoding.NewWriter();
        // Field order and count here define the signed bytes; a change would stop older signatures
        // from verifying.
        writer.WriteStartArray(4);
        writer.WriteByteString(Id.Key.Bytes);
        writer.WriteByteString(Device.Encode());
        writer.WriteUInt64(Sequence);
        writer.WriteInt64(IssuedAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}

/// <summary>
/// When an account is still in use. Computed by whoever asks rather than stored: the record
/// is the proof, and what the proof means is what could conflict.
/// </summary>
public static class AccountExpiry
{
    /// <summary>
    /// The latest of the given issue times; null if none is given.
    /// </summary>
    public static long? LastUse(params long?[] issuedAt) => issuedAt.Max();

    /// <summary>True once the account has gone without proof for longer than it is allowed to.</summary>
    public static bool IsExpired(long? lastUse, DateTimeOffset now)
        => lastUse is not { } used || DateTimeOffset.FromUnixTimeSeconds(used) < now - Unused;

    /// <summary>
    /// How long an account may go without a proof of life before it counts as unused. A week of
    /// a phone in a drawer is not an account going nowhere.
    /// </summary>
    public static readonly TimeSpan Unused = TimeSpan.FromDays(30);

    /// <summary>How often a device announces that the account still has a use.</summary>
    public static readonly TimeSpan KeepAliveEvery = TimeSpan.FromDays(1);
}
