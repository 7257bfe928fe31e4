using System;
using System.Collections.Generic;
using System.Formats.Cbor;
using System.Linq;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Voice;

/// <summary>The communication a <see cref="VoiceSession" /> describes.</summary>
public enum VoiceSessionKind
{
    /// <summary>A direct call between two users.</summary>
    DirectCall = 1,

    /// <summary>A voice channel in a server.</summary>
    ChannelVoice = 2,
}

/// <summary>
/// A signed handle on a communication that lives on a <i>host</i> — the device that coordinates a
/// call or owns a channel’s voice state. It does <b>not</b> itself carry the participant list.
/// </summary>
/// <remarks>
/// <para>
/// Because this record is signed by the host, any peer can pass it on and everyone can verify it
/// was the host’s doing. The record carries nothing sensitive — the participants are not in here.
/// </para>
/// <para>
/// The <see cref="Id" /> is a fresh random 128-bit value.
/// </para>
/// </remarks>
public sealed record VoiceSession
{
    public const string Domain = "jaw/voice-session/v1";

    public const int IdLength = 16;
    public const int MaxEndpoints = 8;
    public const int MaxEndpointLength = 256;

    public required VoiceSessionKind Kind { get; init; }
    public required byte[] Id { get; init; }
    public required NodeId Host { get; init; }
    public required long StartedAt { get; init; }

    /// <summary>Addresses the host can be reached at; at most <see cref="MaxEndpoints" /> of
    /// <see cref="MaxEndpointLength" /> characters each.</summary>
    public IReadOnlyList<string> Endpoints { get; init; } = Array.Empty<string>();

    public byte[] Signature { get; init; } = Array.Empty<byte>();

    public static VoiceSession Create(
        VoiceSessionKind kind,
        SigningKeyPair hostKey,
        DateTimeOffset startedAt,
        IReadOnlyList<string>? endpoints = null)
    {
        ArgumentNullException.ThrowIfNull(hostKey);

        // Id comes from a cryptographic RNG here, so two calls to Create never share an id except
        // by chance.
        var unsigned = new VoiceSession
        {
            Kind = kind,
            Id = RandomNumberGenerator.GetBytes(IdLength),
            Host = new NodeId(hostKey.PublicKey),
            StartedAt = startedAt.ToUnixTimeMilliseconds(),
            Endpoints = endpoints ?? Array.Empty<string>(),
        };
        // Endpoint limits are checked before signing so the host never signs a session that
        // VerifySignature or Decode would reject.
        if (!unsigned.EndpointsAreValid())
            throw new ArgumentException(
                $"At most {MaxEndpoints} endpoints of {MaxEndpointLength} characters.", nameof(endpoints));

        return unsigned with
        {
            Signature = hostKey.Sign(RecordEncoding.SigningInput(Domain, unsigned.EncodePayload())),
        };
    }

    /// <summary>
    /// Id length and endpoint limits are rechecked because a decoded session can carry any
    /// byte-string length.
    /// </summary>
    public bool VerifySignature() =>
        Id.Length == IdLength && EndpointsAreValid() &&
        SigningKeyPair.Verify(Host.Key, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    private bool EndpointsAreValid() =>
        Endpoints.Count <= MaxEndpoints && Endpoints.All(e => e.Length <= MaxEndpointLength);

    public byte[] Encode() => RecordEncoding.Envelope(EncodePayload(), Signature);

    public static VoiceSession Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var reader = RecordEncoding.NewReader(payload);
            reader.ReadStartArray();
            // The four fixed fields are read first and the endpoint array last, matching
            // EncodePayload order; Id length is left to VerifySignature.
            var session = new VoiceSession
            {
                Kind = (VoiceSessionKind)reader.ReadUInt32(),
                Id = reader.ReadByteString(),
                Host = new NodeId(new PublicKey(reader.ReadByteString())),
                StartedAt = reader.ReadInt64(),
                Signature = signature,
            };
            var endpointCount = RecordEncoding.ReadArrayLength(reader);
            // The count is capped before allocating the array, so a hostile length can't force a
            // large allocation; endpoint length is left to VerifySignature.
            if (endpointCount > MaxEndpoints) throw new FormatException("Too many endpoints.");
            var endpoints = new string[endpointCount];
            for (var i = 0; i < endpointCount; i++)
                endpoints[i] = reader.ReadTextString();
            // The first call closes the endpoint array, the second the outer five-element array.
            reader.ReadEndArray();
            reader.ReadEndArray();
            return session with { Endpoints = endpoints };
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException
                                         or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed voice session.", ex);
        }
    }

    private byte[] EncodePayload()
    {
        // Four scalars plus one nested endpoint array make five elements.
        const int ElementCount = 5;
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(ElementCount);
        writer.WriteUInt32((uint)Kind);
        writer.WriteByteString(Id);
        writer.WriteByteString(Host.Key.Bytes);
        writer.WriteInt64(StartedAt);

        writer.WriteStartArray(Endpoints.Count);
        foreach (var e in Endpoints) writer.WriteTextString(e);
        writer.WriteEndArray();

        writer.WriteEndArray();
        return writer.Encode();
    }
}
