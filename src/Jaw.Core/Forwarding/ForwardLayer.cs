using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Forwarding;

/// <summary>Where the forwarder should send a layer on.</summary>
/// <param name="Node">Whoever is next, an identity.</param>
/// <param name="Keys">That identity's current enc+sig keys.</param>
public sealed record ForwardNext(NodeId Node, ForwarderKeys Keys);

/// <summary>
/// What a relay learns from opening a forward layer: when to stop honoring
/// it, and where the rest of the route goes.
/// </summary>
///<param name="ExpiresAt">Unix ms the forwarder refuses after.</param>
/// <param name="Nonce">One layer is one use, nothing else.</param>
/// <param name="Next">The next hop; null on the last hop.</param>
/// <param name="Inner">What to hand the next hop.</param>
/// <param name="Bucket">The last hop's padding bucket.</param>
/// <param name="Delay">Hold the last hop's send to timing noise.</param>
public sealed record ForwardLayer(
    long ExpiresAt, byte[] Nonce, ForwardNext? Next, byte[] Inner,
    int Bucket = 0, bool Delay = false)
{
    /// <summary>Seal info.</summary>
    public const string Info = "jaw/forward-layer/v1";

    /// <summary>Unique per layer, the replay key.</summary>
    public const int NonceLength = 16;

    /// <summary>
    /// Matches the scanner bound: a three-hop ciphertext over 30KB is not a
    /// route.
    /// </summary>
    public const int MaxSealedLength = 30 * 1024;

    /// <summary>
    /// Expiry is absolute Unix milliseconds: now at 1,000,000 ms plus a 30 s lifetime gives
    /// 1,030,000. Each call draws a fresh 16-byte random nonce.
    /// </summary>
    public static ForwardLayer Create(
        DateTimeOffset now, TimeSpan lifetime, ForwardNext? next,
        byte[] inner, int bucket = 0, bool delay = false)
        => new((now + lifetime).ToUnixTimeMilliseconds(),
            RandomNumberGenerator.GetBytes(NonceLength), next, inner, bucket, delay);

    /// <summary>Anyone can; only the forwarder can open it back.</summary>
    public byte[] Seal(ForwarderKeys forwarder)
    {
        ArgumentNullException.ThrowIfNull(forwarder);
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(6);
        w.WriteInt64(ExpiresAt);
        w.WriteByteString(Nonce);
        // A missing next hop is written as CBOR null, which TryOpen treats as the last hop.
        if (Next is { } n)
        {
            w.WriteStartArray(2);
            w.WriteByteString(n.Node.Key.Bytes);
            n.Keys.Write(w);
            w.WriteEndArray();
        }
        else w.WriteNull();
        w.WriteByteString(Inner);
        // The bucket is cast to unsigned, so a negative value would wrap to a large number that
        // TryOpen then rejects.
        w.WriteUInt32((uint)Bucket);
        w.WriteBoolean(Delay);
        w.WriteEndArray();
        // The signing key bytes are bound into the seal alongside Info, so opening must present
        // the same signing key.
        return SealedBox.Seal(forwarder.EncryptionKey, w.Encode(), Info,
            forwarder.SigningKey.Bytes);
    }

    /// <summary>What it is if it is one, otherwise not.</summary>
    public static bool TryOpen(
        EncryptionKeyPair encryption, PublicKey signing, ReadOnlySpan<byte> sealedLayer,
        out ForwardLayer? layer)
    {
        ArgumentNullException.ThrowIfNull(encryption);
        ArgumentNullException.ThrowIfNull(signing);
        layer = null;
        // Oversized input is refused before any decryption work is done.
        if (sealedLayer.Length > MaxSealedLength) return false;
        if (!SealedBox.TryOpen(encryption, sealedLayer, Info, signing.Bytes, out var clear))
            return false;
        try
        {
            var r = RecordEncoding.NewReader(clear);
            // Exactly six fields are accepted, matching the array Seal writes.
            if (RecordEncoding.ReadArrayLength(r) != 6) return false;
            var expires = r.ReadInt64();
            var nonce = r.ReadByteString();
            ForwardNext? next = null;
            if (r.PeekState() == CborReaderState.Null)
            {
                r.ReadNull();
            }
            else
            {
                if (RecordEncoding.ReadArrayLength(r) != 2) return false;
                next = new ForwardNext(
                    new NodeId(new PublicKey(r.ReadByteString())),
                    ForwarderKeys.Read(r));
                r.ReadEndArray();
            }
            var inner = r.ReadByteString();
            var bucket = r.ReadUInt32();
            var delay = r.ReadBoolean();
            r.ReadEndArray();
            // Nonce length, trailing bytes and bucket range are checked only after the full read;
            // any failure leaves layer null.
            if (nonce.Length != NonceLength || r.BytesRemaining != 0
                || bucket >= ForwardPadding.Buckets.Length) return false;
            layer = new ForwardLayer(expires, nonce, next, inner, (int)bucket, delay);
            return true;
        }
        catch (Exception ex) when (ex is CborContentException
            or InvalidOperationException or OverflowException or ArgumentException
            or FormatException)
        {
            // Parse errors turn into a plain false, so a damaged layer looks the same to the
            // caller as a foreign one.
            return false;
        }
    }
}
