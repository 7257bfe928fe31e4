/*
 * Builds, signs, seals and checks a request for a room channel's history. A draft, usually with a
 * NewRequestId value, goes to Create, which validates it and signs it with the asker's device key.
 * Seal wraps the payload and signature in an envelope encrypted to the responder's device. The
 * responder calls TryOpen, which limits the size, decrypts, and hands off to TryDecodeSigned to
 * check addressing and the signature. EncodePayload defines the one field order that signing,
 * verifying, sealing and Decode all depend on.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>
/// Ask a room member for the records of a channel at or before a timestamp. The request names
/// the exact channel and stops at a caller-provided timestamp.
/// </summary>
public sealed partial record RoomHistoryRequest
{
    public const string Domain = "jaw/room-history-request/v1";
    public const string SealInfo = "jaw/room-history-request-seal/v1";
    public const int RequestIdLength = 16;
    public const int MaxChannelLength = 64;

    /// <summary>Reject oversized sealed inputs before opening them.</summary>
    public const int MaxSealedLength = 4096;

    public required SealedObjectId Room { get; init; }
    public required string Channel { get; init; }
    public required long Before { get; init; }
    public required byte[] RequestId { get; init; }
    public required UserId Asker { get; init; }
    public required PublicKey AskerDevice { get; init; }
    public required UserId Responder { get; init; }
    public required PublicKey ResponderDevice { get; init; }
    public required long SentAt { get; init; }
    public byte[] Signature { get; init; } = [];

    /// <summary>Fresh random request id bytes.</summary>
    public static byte[] NewRequestId() => RandomNumberGenerator.GetBytes(RequestIdLength);

    public static RoomHistoryRequest Create(RoomHistoryRequest draft, SigningKeyPair askerDevice)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(askerDevice);
        // Channel.Length counts UTF-16 chars, so 1 to 64 pass and 65 throws. Before must be
        // positive, and the draft must name the same device key that signs.
        if (draft.AskerDevice != askerDevice.PublicKey ||
            draft.RequestId.Length != RequestIdLength || draft.Channel.Length is 0 or > MaxChannelLength ||
            draft.Before <= 0)
            throw new ArgumentException("Bad history request.", nameof(draft));
        // The payload leaves out Signature, so the signature never covers itself. Because `with`
        // makes a copy, the draft is left unsigned.
        return draft with
        {
            Signature = askerDevice.Sign(RecordEncoding.SigningInput(Domain, draft.EncodePayload())),
        };
    }

    /// <summary>
    /// Re-encodes the payload from the current fields. A copy changed with `with` after Create
    /// therefore fails verification.
    /// </summary>
    public bool VerifySignature() => SigningKeyPair.Verify(
        AskerDevice, RecordEncoding.SigningInput(Domain, EncodePayload()), Signature);

    public byte[] Seal(DeviceCertificate responderDevice)
    {
        ArgumentNullException.ThrowIfNull(responderDevice);
        // The responder's device key bytes go in the same argument position that TryOpen fills
        // with the opener's own key.
        return SealedBox.Seal(
            responderDevice.EncryptionKey,
            RecordEncoding.Envelope(EncodePayload(), Signature),
            SealInfo,
            responderDevice.DeviceKey.Bytes);
    }

    public static bool TryOpen(
        EncryptionKeyPair ownEncryption,
        PublicKey ownDeviceKey,
        ReadOnlySpan<byte> sealedRequest,
        out RoomHistoryRequest? request)
    {
        ArgumentNullException.ThrowIfNull(ownEncryption);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        request = null;
        // Inputs over 4096 bytes return false before any decryption is tried.
        if (sealedRequest.Length > MaxSealedLength ||
            !SealedBox.TryOpen(ownEncryption, sealedRequest, SealInfo, ownDeviceKey.Bytes, out var opened))
        {
            return false;
        }
        // A request that decrypts correctly still has to pass the addressing and signature checks.
        return TryDecodeSigned(opened, ownDeviceKey, out request);
    }

    public byte[] EncodeSigned()
        => RecordEncoding.Envelope(EncodePayload(), Signature);

    /// <summary>
    /// Reads a signed request, offering it as <paramref name="request"/> only when it is
    /// addressed to <paramref name="ownDeviceKey"/> and the asker device's signature holds.
    /// </summary>
    public static bool TryDecodeSigned(byte[] signedObject, PublicKey ownDeviceKey, out RoomHistoryRequest? request)
    {
        ArgumentNullException.ThrowIfNull(signedObject);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        request = null;
        try
        {
            // Decode reports every parse failure as FormatException, which the catch below turns
            // into false.
            var decoded = Decode(signedObject);
            // A validly signed request for another device is refused, so it cannot be forwarded
            // and answered elsewhere.
            if (decoded.ResponderDevice != ownDeviceKey || !decoded.VerifySignature())
                return false;
            request = decoded;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static RoomHistoryRequest Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var (payload, signature) = RecordEncoding.OpenEnvelope(data);
            var cbor = RecordEncoding.NewReader(payload);
            // The field count must match EncodePayload exactly.
            if (cbor.ReadStartArray() != 9)
                throw new FormatException("Wrong field count.");
            // The fields are read in exactly the order EncodePayload writes them. The signature
            // comes from the envelope, not from the array.
            var request = new RoomHistoryRequest
            {
                Room = new SealedObjectId(cbor.ReadByteString()),
                Channel = cbor.ReadTextString(),
                Before = cbor.ReadInt64(),
                RequestId = cbor.ReadByteString(),
                Asker = new UserId(new PublicKey(cbor.ReadByteString())),
                AskerDevice = new PublicKey(cbor.ReadByteString()),
                Responder = new UserId(new PublicKey(cbor.ReadByteString())),
                ResponderDevice = new PublicKey(cbor.ReadByteString()),
                SentAt = cbor.ReadInt64(),
                Signature = signature,
            };
            // Throws if the array holds anything past the nine fields, so trailing data is
            // rejected.
            cbor.ReadEndArray();
            return request;
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed history request.", e);
        }
    }

    /// <summary>
    /// Builds the canonical signed bytes as a 9-item CBOR array. Changing the order or count breaks
    /// Decode's field count check and any signature made earlier.
    /// </summary>
    private byte[] EncodePayload()
    {
        var cbor = RecordEncoding.NewWriter();
        cbor.WriteStartArray(9);
        cbor.WriteByteString(Room.Bytes);
        cbor.WriteTextString(Channel);
        cbor.WriteInt64(Before);
        cbor.WriteByteString(RequestId);
        cbor.WriteByteString(Asker.Key.Bytes);
        cbor.WriteByteString(AskerDevice.Bytes);
        cbor.WriteByteString(Responder.Key.Bytes);
        cbor.WriteByteString(ResponderDevice.Bytes);
        cbor.WriteInt64(SentAt);
        cbor.WriteEndArray();
        return cbor.Encode();
    }
}
