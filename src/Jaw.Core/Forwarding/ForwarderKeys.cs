using System.Formats.Cbor;
using System.Security.Cryptography;

using Jaw.Core.Crypto;
using Jaw.Core.Profiles;
using Jaw.Core.Records;

namespace Jaw.Core.Forwarding;

/// <summary>
/// A forwarder's whole encryption key, handed to an inviter at approval
/// (CORE.md §6.2, §9.1). The hash in the profile is what makes it
/// trustworthy (§7.2).
/// </summary>
/// <param name="SigningKey">For verifying §8.3 notifications.</param>
/// <param name="EncryptionKey">An X-Wing encapsulation key, 1216 bytes.</param>
/// <param name="ExpiresAt">When the keys expire.</param>
public sealed record ForwarderKeys(
    PublicKey SigningKey, byte[] EncryptionKey, long ExpiresAt)
{
    /// <summary>Domain tag (CORE.md §16.1).</summary>
    public const string Domain = "jaw/forwarder-keys/v1";

    /// <summary>SHA-256 of the canonical encoding — the profile's value.</summary>
    public byte[] Hash()
    {
        var w = RecordEncoding.NewWriter();
        w.WriteStartArray(2);
        w.WriteByteString(SigningKey.Bytes);
        // Only the two keys are hashed; ExpiresAt is checked against the profile separately.
        w.WriteByteString(EncryptionKey);
        w.WriteEndArray();
        // Hashed under the domain tag, so the same bytes hashed for another record type differ.
        return SHA256.HashData(
            RecordEncoding.SigningInput(Domain, w.Encode()));
    }

    /// <summary>The profile says this pair, and not past its expiry (CORE.md §7.2).</summary>
    public bool IsVouchedFor(NodeProfile profile, DateTimeOffset now)
    {
        ArgumentNullException.ThrowIfNull(profile);
        var forwarder = profile.Forwarder;
        // The signature is checked first, so the profile's hash and expiry are taken only from a
        // signed profile.
        return profile.VerifySignature()
            && forwarder is { On: true }
            && forwarder.EncryptionKey.AsSpan().SequenceEqual(Hash())
            && forwarder.KeyExpiresAt > now.ToUnixTimeMilliseconds();
    }

    /// <summary>3-array: signing key, encryption key (1216 bytes, §5.2), expiry.</summary>
    public void Write(CborWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        w.WriteStartArray(3);
        w.WriteByteString(SigningKey.Bytes);
        w.WriteByteString(EncryptionKey);
        w.WriteInt64(ExpiresAt);
        w.WriteEndArray();
    }

    /// <summary>Reads the 3-array; throws FormatException (CORE.md §12, §15.2).</summary>
    public static ForwarderKeys Read(CborReader r)
    {
        ArgumentNullException.ThrowIfNull(r);
        try
        {
            // Exactly three items are required before any field is read.
            if (RecordEncoding.ReadArrayLength(r) != 3)
                throw new FormatException("Bad forwarder keys.");
            var signing = new PublicKey(r.ReadByteString());
            var encryption = r.ReadByteString();
            var expiresAt = r.ReadInt64();
            r.ReadEndArray();
            // Length is checked after the array is fully read, so a short key throws
            // FormatException.
            if (encryption.Length != XWing.PublicKeyLength)
                throw new FormatException(
                    "A forwarder's encryption key is an X-Wing key.");
            return new ForwarderKeys(signing, encryption, expiresAt);
        }
        catch (Exception exception) when (exception is
            CborContentException or InvalidOperationException or
            OverflowException or ArgumentException)
        { throw new FormatException("Bad forwarder keys.", exception); }
    }
}
