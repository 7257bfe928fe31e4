/*
 * Builds and reads the short codes used to link a new device, and packs what a granting device
 * sends back. A LinkCode carries a node, a random eight-byte link id and a sixteen-byte offer
 * hash. Its Code form is what a person reads or scans, and TryParse turns that form or the full
 * URI back into the same bytes. A LinkBundle is signed with Sign and then sealed to a LinkOffer's
 * keys with Seal; the receiving device runs TryOpen, which decrypts it, checks the signature and
 * checks the device list before handing anything back.
 */
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Encoding;

namespace Jaw.Core.Identity;

// A code for linking a device: the node to reach, a random link id and the truncated hash of the
// pending device's link offer.
public sealed record LinkCode(string Node, byte[] LinkId, byte[] OfferHash)
{
    /// <summary>
    /// IdLength plus HashLength, 24 bytes, is the exact decoded size TryParse accepts; HashLength
    /// matches the 16 bytes that LinkOffer.Hash returns.
    /// </summary>
    public const int IdLength = 8;
    public const int HashLength = 16;
    private const string Scheme = "jaw-link:";

    public static byte[] NewLinkId() => RandomNumberGenerator.GetBytes(IdLength);

    // The link id as lower-case hex.
    public string IdText => Convert.ToHexString(LinkId).ToLowerInvariant();

    // The shareable form of this code: link id and offer hash in Base32, in dash-separated groups of four.
    public string Code
    {
        get
        {
            // The id comes first and the hash second, because TryParse splits the decoded bytes at
            // IdLength in this same order; the last group of four holds whatever characters are
            // left over.
            var bytes = LinkId.Concat(OfferHash).ToArray();
            var encoded = Base32.Encode(bytes).ToUpperInvariant();
            return string.Join('-', encoded.Chunk(4).Select(c => new string(c)));
        }
    }

    /// <summary>
    /// The '#' between node and code is what TryParse looks for to split them apart again.
    /// </summary>
    public string Uri => Scheme + Node + "#" + Code;

    // Lenient on the separator — a code that's been read out or retyped by hand is every bit as
    // valid as one scanned from a screen.
    public static bool TryParse(string text, string defaultNode, out LinkCode code)
    {
        code = null!;
        // Null text becomes empty and fails below instead of throwing; a null default node leaves
        // node empty, so a bare code without the scheme then fails too.
        var trimmed = (text ?? "").Trim();
        var node = defaultNode?.Trim() ?? "";

        // A URI's own node replaces the default; the scheme match ignores case, but the '#' must
        // be present.
        if (trimmed.StartsWith(Scheme, StringComparison.OrdinalIgnoreCase))
        {
            var hash = trimmed.IndexOf('#', StringComparison.Ordinal);
            if (hash < 0)
            {
                return false;
            }
            node = trimmed[Scheme.Length..hash];
            trimmed = trimmed[(hash + 1)..];
        }

        // Every character that is not an ASCII letter or digit is dropped and the rest is
        // lower-cased, so 'ab-cd', 'AB CD' and 'abcd' all reach the decoder as 'abcd'.
        var encoded = new string(trimmed.Where(char.IsAsciiLetterOrDigit).ToArray()).ToLowerInvariant();
        // Anything other than exactly 24 decoded bytes is refused, so a truncated or over-long
        // code fails instead of being split wrongly.
        if (node.Length == 0 || !Base32.TryDecode(encoded, out var bytes) || bytes.Length != IdLength + HashLength)
        {
            return false;
        }

        code = new LinkCode(node, bytes[..IdLength], bytes[IdLength..]);
        return true;
    }
}

// What a granting device hands a newly linked one: signed by the granter and sealed to the
// encryption key from the pending device's link offer.
public sealed record LinkBundle
{
    public const string Domain = "jaw/device-link-bundle/v1";
    public const string SealInfo = "jaw/device-link/v1";
    public const int MaxSealedLength = 8 * 1024 * 1024;

    public required UserId User { get; init; }
    public required byte[] DeviceList { get; init; }
    public required PublicKey Granter { get; init; }
    public required string HomeEndpoint { get; init; }
    public required NodeId HomeNode { get; init; }
    public required string DisplayName { get; init; }
    public required byte[] Rooms { get; init; }
    public required byte[] DirectMessages { get; init; }
    public required long SentAt { get; init; }
    public byte[] Signature { get; init; } = [];

    public static LinkBundle Sign(LinkBundle draft, SigningKeyPair granterDevice)
    {
        ArgumentNullException.ThrowIfNull(draft);
        ArgumentNullException.ThrowIfNull(granterDevice);
        if (draft.Granter != granterDevice.PublicKey)
        {
            throw new ArgumentException("The granter must be the signing device.", nameof(draft));
        }
        // The signature covers the domain-tagged payload, which leaves out the signature itself;
        // because Granter must be the signer, TryOpen can verify against the bundle's own Granter
        // field.
        return draft with { Signature = granterDevice.Sign(Records.RecordEncoding.SigningInput(Domain, draft.EncodePayload())) };
    }

    public byte[] Seal(LinkOffer offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        // The offer's device key bytes go into the seal, and TryOpen passes its own device key
        // bytes in the same place.
        return SealedBox.Seal(offer.EncryptionKey, Records.RecordEncoding.Envelope(EncodePayload(), Signature), SealInfo, offer.DeviceKey.Bytes);
    }

    public static bool TryOpen(EncryptionKeyPair ownEncryption, PublicKey ownDeviceKey, ReadOnlySpan<byte> sealedBundle, out LinkBundle bundle, out DeviceList devices)
    {
        ArgumentNullException.ThrowIfNull(ownEncryption);
        ArgumentNullException.ThrowIfNull(ownDeviceKey);
        bundle = null!;
        devices = null!;
        // The size cap is checked before any decryption work.
        if (sealedBundle.Length > MaxSealedLength ||
            !SealedBox.TryOpen(ownEncryption, sealedBundle, SealInfo, ownDeviceKey.Bytes, out var opened))
        {
            return false;
        }

        try
        {
            var candidate = Decode(opened);
            // The payload is re-encoded from the decoded fields and then verified, so
            // EncodePayload and Decode must keep the same nine fields in the same order.
            if (!SigningKeyPair.Verify(candidate.Granter, Records.RecordEncoding.SigningInput(Domain, candidate.EncodePayload()), candidate.Signature))
            {
                return false;
            }

            var eligible = Jaw.Core.Identity.DeviceList.Decode(candidate.DeviceList);
            var targets = EncryptionTargets.For(candidate.User, eligible);
            var own = targets.FirstOrDefault(d => d.DeviceKey == ownDeviceKey);
            // The bundle is accepted only if the device list belongs to the bundle's user, this
            // device is one of its encryption targets with the key it opened with, and the granter
            // is also a target.
            if (eligible.Id != candidate.User ||
                own is null ||
                !own.EncryptionKey.AsSpan().SequenceEqual(ownEncryption.PublicKey) ||
                targets.All(d => d.DeviceKey != candidate.Granter))
            {
                return false;
            }

            bundle = candidate;
            devices = eligible;
            return true;
        }
        catch (FormatException)
        {
            return false;
        }
    }

    private static LinkBundle Decode(byte[] data)
    {
        try
        {
            var (payload, signature) = Records.RecordEncoding.OpenEnvelope(data);
            var reader = Records.RecordEncoding.NewReader(payload);
            reader.ReadStartArray();
            var bundle = new LinkBundle
            {
                User = new UserId(new PublicKey(reader.ReadByteString())),
                DeviceList = reader.ReadByteString(),
                Granter = new PublicKey(reader.ReadByteString()),
                HomeEndpoint = reader.ReadTextString(),
                HomeNode = new NodeId(new PublicKey(reader.ReadByteString())),
                DisplayName = reader.ReadTextString(),
                Rooms = reader.ReadByteString(),
                DirectMessages = reader.ReadByteString(),
                SentAt = reader.ReadInt64(),
                Signature = signature
            };
            reader.ReadEndArray();
            return bundle;
        }
        catch (Exception e) when (e is System.Formats.Cbor.CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            // Decoder errors become FormatException, which TryOpen reports as false.
            throw new FormatException("Malformed link bundle.", e);
        }
    }

    private byte[] EncodePayload()
    {
        var writer = Records.RecordEncoding.NewWriter();
        writer.WriteStartArray(9);
        writer.WriteByteString(User.Key.Bytes);
        writer.WriteByteString(DeviceList);
        writer.WriteByteString(Granter.Bytes);
        writer.WriteTextString(HomeEndpoint);
        writer.WriteByteString(HomeNode.Key.Bytes);
        writer.WriteTextString(DisplayName);
        writer.WriteByteString(Rooms);
        writer.WriteByteString(DirectMessages);
        writer.WriteInt64(SentAt);
        writer.WriteEndArray();
        return writer.Encode();
    }
}
