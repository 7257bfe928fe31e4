using System;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Voice;

/// <summary>A 1:1 call signalling message, signed by the sender's device.</summary>
/// <remarks>
/// <para>
/// The kinds: <c>invite</c> opens a call, carrying the signed session and the caller’s
/// session-key share; <c>answer</c> accepts and carries the callee’s share; <c>key</c>
/// carries another share for media-key rotation; and the rest — <c>decline</c>,
/// <c>busy</c>, <c>hang-up</c> — name the <see cref="Call" /> they’re about and carry neither
/// a session nor a key.
/// </para>
/// </remarks>
public sealed record CallSignal
{
    /// <summary>
    /// Mixed into the signing input so a signature over one record type can't be replayed as
    /// another with the same payload bytes.
    /// </summary>
    public const string Domain = "jaw/call-signal/v1";

    /// <summary>Ninety seconds.</summary>
    public static readonly TimeSpan MaxAge = TimeSpan.FromSeconds(90);

    /// <summary>The largest signed session carried inside an <c>invite</c>.</summary>
    public const int MaxSessionBytes = 512;

    /// <summary>
    /// Upper bound on SenderKey, in bytes.
    /// </summary>
    public const int MaxKeyLength = 64;

    public required CallSignalKind Kind { get; init; }

    /// <summary>This call’s 16-byte id.</summary>
    public required byte[] Call { get; init; }

    /// <summary>The sender this signal is from.</summary>
    public required UserId From { get; init; }

    /// <summary>The device that signed it.</summary>
    public required PublicKey FromDevice { get; init; }

    /// <summary>The user this signal is for.</summary>
    public required UserId To { get; init; }

    /// <summary>Sender’s wall clock, Unix milliseconds.</summary>
    public required long SentAt { get; init; }

    /// <summary>
    /// A signed <see cref="VoiceSession" />, in its full encoded form. Empty on all but <c>invite</c>.
    /// </summary>
    public byte[] Session { get; init; } = [];

    /// <summary>
    /// Identifies this signal’s media-key share. Zero on <c>decline</c> / <c>busy</c> / <c>hang-up</c>.
    /// </summary>
    public ulong KeyId { get; init; }

    public byte[] SenderKey { get; init; } = [];

    public byte[] Signature { get; init; } = [];

    public static CallSignal Create(
        CallSignalKind kind,
        ReadOnlySpan<byte> call,
        UserId from,
        SigningKeyPair device,
        UserId to,
        DateTimeOffset sentAt,
        byte[]? session = null,
        ulong keyId = 0,
        byte[]? senderKey = null)
    {
        ArgumentNullException.ThrowIfNull(from);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(to);

        var unsigned = new CallSignal
        {
            Kind = kind,
            Call = call.ToArray(),
            From = from,
            FromDevice = device.PublicKey,
            To = to,
            SentAt = sentAt.ToUnixTimeMilliseconds(),
            Session = session ?? [],
            KeyId = keyId,
            SenderKey = senderKey ?? [],
        };
        // Checked before signing, so a signal that IsWellFormed would reject is never signed; the
        // thrown argument name is kind even when the session or key is at fault.
        if (!unsigned.IsWellFormed())
            throw new ArgumentException("That combination of kind, session and key isn't valid.", nameof(kind));

        // The signature covers the payload of the unsigned copy, so Signature itself is never part
        // of what is signed.
        return unsigned with
        {
            Signature = device.Sign(RecordEncoding.SigningInput(Domain, unsigned.EncodePayload())),
        };
    }

    /// <summary>
    /// Shape is checked first, so a signal whose fields break the per-kind rules fails here even
    /// when its signature matches.
    /// </summary>
    public bool VerifySignature() =>
        IsWellFormed() &&
        SigningKeyPair.Verify(FromDevice, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>
    /// Each kind carries exactly its own fields, so a decode that succeeds is unambiguous and it
    /// is impossible to construct an <c>answer</c> that smuggles a session in.
    /// </summary>
    private bool IsWellFormed()
    {
        var keyed = SenderKey.Length != 0;
        // The call id must be exactly the session id length, 16 bytes; Session and SenderKey may
        // be empty here, and the per-kind rules below decide whether empty is allowed.
        var ok = Call.Length == VoiceSession.IdLength &&
            Session.Length <= MaxSessionBytes &&
            SenderKey.Length <= MaxKeyLength;

        // Bitwise & in the keyed arms evaluates every test without short-circuit; the result is
        // the same as with &&. Any kind value outside the enum falls to false.
        if (ok)
            ok = Kind switch
            {
                CallSignalKind.Invite => Session.Length > 0 & keyed & KeyId != 0,
                CallSignalKind.Answer or CallSignalKind.Key => Session.Length == 0 & keyed & KeyId != 0,
                CallSignalKind.Decline or CallSignalKind.Busy or CallSignalKind.HangUp =>
                    Session.Length == 0 && !keyed && KeyId == 0,
                _ => false,
            };

        return ok;
    }

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static CallSignal Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            // Decode checks neither shape nor signature; a decoded signal must pass
            // VerifySignature before use, because Kind may hold any uint, including values outside
            // the enum.
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            reader.ReadStartArray();
            var signal = new CallSignal
            {
                Kind = (CallSignalKind)reader.ReadUInt32(),
                Call = reader.ReadByteString(),
                From = new UserId(new PublicKey(reader.ReadByteString())),
                FromDevice = new PublicKey(reader.ReadByteString()),
                To = new UserId(new PublicKey(reader.ReadByteString())),
                SentAt = reader.ReadInt64(),
                Session = reader.ReadByteString(),
                KeyId = reader.ReadUInt64(),
                SenderKey = reader.ReadByteString(),
                Signature = signature,
            };
            reader.ReadEndArray();
            return signal;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
                                         or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed call signal.", ex);
        }
    }

    /// <summary>[kind, call, from, fromDevice, to, sentAt, session, keyId, senderKey]</summary>
    private byte[] EncodePayload()
    {
        // Must match the number of writes below; reordering or adding a field changes the signed
        // bytes and breaks every signature made earlier.
        const int ElementCount = 9;
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(ElementCount);
        writer.WriteUInt32((uint)Kind);
        writer.WriteByteString(Call);
        writer.WriteByteString(From.Key.Bytes);
        writer.WriteByteString(FromDevice.Bytes);
        writer.WriteByteString(To.Key.Bytes);
        writer.WriteInt64(SentAt);
        writer.WriteByteString(Session);
        writer.WriteUInt64(KeyId);
        writer.WriteByteString(SenderKey);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
