/*
 * Derives an object's signing key pair from its state epoch key using HKDF-SHA256. The epoch key
 * is the input keying material, the sealed id's bytes are the salt and the fixed info label
 * separates this use, giving a 32-byte seed. The seed is imported as the key pair and then wiped.
 */
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Crypto;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Jaw.Core.Objects;

public static class ObjectKeys
{
    public const string NotHosted = "Ask this node to host the room first.";
    public const string NoHeaderYet = "This node doesn't have this object's header yet.";
    public const string NotSignedByWriteKey = "Not signed by this object's current write key.";

    public const string WriteKeyInfo = "jaw/object-write-key/v1";

    public static SigningKeyPair WriteKeyFor(SealedObjectId id, EpochKey stateEpoch)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(stateEpoch);
        var seed = new byte[32];
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(new HkdfParameters(stateEpoch.Key, id.Bytes.ToArray(), System.Text.Encoding.UTF8.GetBytes(WriteKeyInfo)));
        hkdf.GenerateBytes(seed, 0, seed.Length);
        // The finally block zeroes the seed whether or not Import throws.
        try { return SigningKeyPair.Import(seed); }
        finally { CryptographicOperations.ZeroMemory(seed); }
    }
}
