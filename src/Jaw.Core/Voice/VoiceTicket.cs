/*
 * Issues, signs, checks and serialises a short-lived pass that lets one device of one user into
 * one voice session. Create sets the expiry to now plus Lifetime and signs a domain-separated CBOR
 * payload with the sponsor's key. Encode wraps that payload and the signature in an envelope, and
 * Decode unwraps it. Decode does not check the signature or the expiry, so a receiver should call
 * VerifySignature and then IsValidAt before trusting a ticket.
 */
using System;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Voice;

/// <summary>
/// Proof that a sponsor has decided this device may take part in a call <b>right now</b>. Signed
/// by the sponsor node.
/// </summary>
public sealed record VoiceTicket
{
    public const string Domain = "jaw/voice-ticket/v1";

    /// <summary>
    /// Deliberately short, so a leaked ticket is of little use.
    /// </summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromSeconds(60);

    /// <summary>The 16 random bytes of the session this admits to.</summary>
    public required byte[] Session { get; init; }

    public required UserId User { get; init; }
    public required PublicKey Device { get; init; }

    /// <summary>The node that made the decision.</summary>
    public required NodeId Sponsor { get; init; }

    /// <summary>
    /// Unix milliseconds, set by Create to now plus Lifetime; for example, now at 1,000,000 ms
    /// gives 1,060,000.
    /// </summary>
    public required long ExpiresAt { get; init; }
    public byte[] Signature { get; init; } = Array.Empty<byte>();

    /// <summary>
    /// The session bytes are copied as given; their length is checked only later, when
    /// VerifySignature requires exactly VoiceSession.IdLength bytes.
    /// </summary>
    public static VoiceTicket Create(
        ReadOnlySpan<byte> session,
        UserId user,
        PublicKey device,
        SigningKeyPair sponsorKey,
        DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(user);
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(sponsorKey);

        var unsigned = new VoiceTicket
        {
            Session = session.ToArray(),
            User = user,
            Device = device,
            Sponsor = new NodeId(sponsorKey.PublicKey),
            ExpiresAt = (now + Lifetime).ToUnixTimeMilliseconds(),
        };
        // The payload excludes Signature, so the bytes signed here are the same bytes
        // VerifySignature rebuilds from the decoded fields.
        return unsigned with
        {
            Signature = sponsorKey.Sign(RecordEncoding.SigningInput(Domain, unsigned.EncodePayload())),
        };
    }

    public bool VerifySignature() =>
        Session.Length == VoiceSession.IdLength &&
        SigningKeyPair.Verify(Sponsor.Key, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    /// <summary>
    /// The bound is inclusive: with ExpiresAt at 1,060,000, a ticket checked at 1,060,000 ms passes
    /// and one checked at 1,060,001 fails.
    /// </summary>
    public bool IsValidAt(DateTimeOffset now) => now.ToUnixTimeMilliseconds() <= ExpiresAt;

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static VoiceTicket Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            reader.ReadStartArray();
            // The fields are read in the same order EncodePayload writes them.
            var ticket = new VoiceTicket
            {
                Session = reader.ReadByteString(),
                User = new UserId(new PublicKey(reader.ReadByteString())),
                Device = new PublicKey(reader.ReadByteString()),
                Sponsor = new NodeId(new PublicKey(reader.ReadByteString())),
                ExpiresAt = reader.ReadInt64(),
                Signature = signature,
            };
            // This fails if the array holds more items than were read, and that failure becomes a
            // FormatException below.
            reader.ReadEndArray();
            return ticket;
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
                                         or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed voice ticket.", ex);
        }
    }

    private byte[] EncodePayload()
    {
        const int ElementCount = 5;
        var writer = RecordEncoding.NewWriter();
        // The ticket is a fixed array of five items; changing their order or count changes the
        // signed bytes, so tickets signed earlier would no longer verify.
        writer.WriteStartArray(ElementCount);
        writer.WriteByteString(Session);
        writer.WriteByteString(User.Key.Bytes);
        writer.WriteByteString(Device.Bytes);
        writer.WriteByteString(Sponsor.Key.Bytes);
        writer.WriteInt64(ExpiresAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
