namespace Jaw.Core.Crypto;

using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Kems;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Math.EC.Rfc7748;
using Org.BouncyCastle.Security;

/// <summary>
/// X-Wing (draft-connolly-cfrg-xwing-kem-10), a hybrid post-quantum KEM.
/// </summary>
/// <remarks>
/// A single KEM that stays secure as long as either its ML-KEM-768 leg or its
/// X25519 leg holds.
/// <para>
/// ML-KEM-768 itself comes from BouncyCastle. The <c>SHA3-256</c> combiner,
/// the X25519 legs and the ciphertext layout are done here.
/// </para>
/// </remarks>
public static class XWing
{
    /// <summary>A private (decapsulation) key, 32 bytes.</summary>
    public const int PrivateKeyLength = 32;

    /// <summary>A public (encapsulation) key, 1216 bytes: ML-KEM-768 then X25519.</summary>
    public const int PublicKeyLength = 1216;

    /// <summary>A ciphertext, 1120 bytes: ML-KEM-768 then X25519.</summary>
    public const int CiphertextLength = 1120;

    /// <summary>A shared secret, 32 bytes for every level.</summary>
    public const int SharedSecretLength = 32;

    /// <summary>
    /// 1184 = 1152 bytes of packed coefficients plus a 32-byte seed; 1184 + 32 X25519 bytes = 1216.
    /// </summary>
    private const int MlKemPublicKeyLength = 1184;
    /// <summary>
    /// 1088 ML-KEM bytes + 32 X25519 bytes = 1120, the full ciphertext.
    /// </summary>
    private const int MlKemCiphertextLength = 1088;

    // The FIPS 203 modulus. The encapsulation key check (section 7.2) rejects
    // any coefficient at or above it before encapsulating.
    private const int MlKemQ = 3329;
    /// <summary>
    /// Appended last in the combiner hash; changing it changes every shared secret.
    /// </summary>
    private static ReadOnlySpan<byte> Label => "\\.//^\\"u8;

    /// <summary>Generates a fresh private key from the system RNG.</summary>
    public static byte[] GeneratePrivateKey() =>
        RandomNumberGenerator.GetBytes(PrivateKeyLength);

    /// <summary>Derives the public key for a private key.</summary>
    /// <exception cref="CryptographicException">
    /// The private key is not <see cref="PrivateKeyLength"/> bytes.
    /// </exception>
    public static byte[] DerivePublicKey(ReadOnlySpan<byte> privateKey)
    {
        // Expand throws for a private key that is not 32 bytes.
        var expanded = Expand(privateKey);
        try
        {
            ReadOnlySpan<byte> pkM = expanded.PkM, pkX = expanded.PkX;
            return [.. pkM, .. pkX];
        }
        finally
        {
            // Only the X25519 scalar is zeroed here; the ML-KEM key object is left to the library.
            CryptographicOperations.ZeroMemory(expanded.SkX);
        }
    }

    /// <summary>
    /// Encapsulates to a public key.
    /// </summary>
    /// <returns>
    /// The shared secret (32 bytes) and the ciphertext (1120 bytes).
    /// </returns>
    /// <exception cref="CryptographicException">
    /// The public key is not <see cref="PublicKeyLength"/> bytes.
    /// </exception>
    public static (byte[] SharedSecret, byte[] Ciphertext) Encapsulate(
        ReadOnlySpan<byte> publicKey)
    {
        // The first 32 bytes of eseed drive ML-KEM encapsulation; the X25519
        // ephemeral uses the other 32 bytes.
        var eseed = RandomNumberGenerator.GetBytes(64);
        // The seed is wiped even if the public key is rejected.
        try
        {
            return EncapsulateDerand(publicKey, eseed);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(eseed);
        }
    }

    /// <summary>
    /// Decapsulates a ciphertext.
    /// </summary>
    /// <exception cref="CryptographicException">
    /// The ciphertext is not <see cref="CiphertextLength"/> bytes.
    /// </exception>
    public static byte[] Decapsulate(ReadOnlySpan<byte> ciphertext, ReadOnlySpan<byte> privateKey)
    {
        if (ciphertext.Length != CiphertextLength)
            throw new CryptographicException("X-Wing ciphertexts are 1120 bytes.");

        var expanded = Expand(privateKey);
        try
        {
            // Split points follow the ciphertext layout: ML-KEM first, X25519 last.
            var ctM = ciphertext[..MlKemCiphertextLength];
            var ctX = ciphertext[MlKemCiphertextLength..];

            var kem = new MLKemDecapsulator(MLKemParameters.ml_kem_768);
            kem.Init(expanded.SkM);
            var ssM = new byte[SharedSecretLength];
            kem.Decapsulate(ctM, ssM);

            var ssX = new byte[SharedSecretLength];
            // ctX is the sender's ephemeral X25519 public key.
            X25519.ScalarMult(expanded.SkX, ctX, ssX);

            // Argument order must match encapsulation exactly or the two sides derive different
            // secrets.
            return Combiner(ssM, ssX, ctX, expanded.PkX);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(expanded.SkX);
        }
    }

    /// <summary>
    /// Encapsulates from a fixed 64-byte seed.
    /// </summary>
    internal static (byte[] SharedSecret, byte[] Ciphertext) EncapsulateDerand(
        ReadOnlySpan<byte> publicKey,
        ReadOnlySpan<byte> eseed)
    {
        if (publicKey.Length != PublicKeyLength)
            throw new CryptographicException("X-Wing public keys are 1216 bytes.");
        if (eseed.Length != 64)
            throw new ArgumentException("eseed must be 64 bytes.", nameof(eseed));

        var pkM = publicKey[..MlKemPublicKeyLength];
        var pkX = publicKey[MlKemPublicKeyLength..];
        // Keys with out-of-range coefficients are rejected before any randomness is used.
        if (!MlKemPublicKeyIsValid(pkM))
            throw new CryptographicException("ML-KEM encapsulation key check failed (FIPS 203 §7.2).");
        // X25519 takes the upper half of the seed; ML-KEM consumes the lower 32 bytes.
        var ekR = eseed[32..64];

        // ct_X = X25519(ekR, G), and the X25519 half of the encapsulation.
        var ctX = new byte[SharedSecretLength];
        X25519.ScalarMultBase(ekR, ctX);
        var ssX = new byte[SharedSecretLength];
        X25519.ScalarMult(ekR, pkX, ssX);

        // ML-KEM-768 draws its randomness from the first 32 bytes of the seed.
        var kem = new MLKemEncapsulator(MLKemParameters.ml_kem_768);
        // The generator holds exactly 32 bytes; a request for more throws rather than repeating
        // bytes.
        var rng = new SecureRandom(new FixedRandomGenerator(eseed[..32].ToArray()));
        kem.Init(new ParametersWithRandom(
            MLKemPublicKeyParameters.FromEncoding(MLKemParameters.ml_kem_768, pkM.ToArray()),
            rng));
        var ctM = new byte[MlKemCiphertextLength];
        var ssM = new byte[SharedSecretLength];
        kem.Encapsulate(ctM, ssM);

        // Both legs, the ephemeral and the recipient X25519 key go into the hash, so replacing
        // either key changes the secret.
        var ss = Combiner(ssM, ssX, ctX, pkX);
        return (ss, [.. ctM, .. ctX]);
    }

    /// <summary>
    /// Checks FIPS 203 §7.2 "Input Check for the Encapsulation Key".
    /// </summary>
    /// <remarks>
    /// The first 1152 bytes of an ML-KEM-768 encapsulation key pack 768
    /// coefficients as 12-bit integers, two to every three bytes. FIPS 203's
    /// ByteEncode → ByteDecode round trip is the identity exactly when every one
    /// of those integers is already less than q = 3329.
    /// </remarks>
    internal static bool MlKemPublicKeyIsValid(ReadOnlySpan<byte> pkM)
    {
        if (pkM.Length != MlKemPublicKeyLength) return false;

        var encodedPolynomials = pkM[..1152];
        // Each 3 bytes hold two 12-bit values: 1152 / 3 = 384 steps, 768 coefficients.
        for (var i = 0; i < encodedPolynomials.Length; i += 3)
        {
            // Low 12 bits: byte i plus the low nibble of byte i+1. Bytes FF 0F .. give 4095, which
            // is rejected.
            var first = encodedPolynomials[i] | ((encodedPolynomials[i + 1] & 0x0F) << 8);
            // High 12 bits: the high nibble of byte i+1 plus byte i+2 shifted by 4.
            var second = (encodedPolynomials[i + 1] >> 4) | (encodedPolynomials[i + 2] << 4);
            if (first >= MlKemQ || second >= MlKemQ) return false;
        }

        return true;
    }

    private static byte[] Combiner(
        ReadOnlySpan<byte> ssM, ReadOnlySpan<byte> ssX, ReadOnlySpan<byte> ctX, ReadOnlySpan<byte> pkX)
    {
        var digest = new Sha3Digest(256);
        digest.BlockUpdate(ssM);
        digest.BlockUpdate(ssX);
        digest.BlockUpdate(ctX);
        digest.BlockUpdate(pkX);
        digest.BlockUpdate(Label);
        var output = new byte[SharedSecretLength];
        digest.DoFinal(output);
        return output;
    }

    private sealed record Expanded(
        MLKemPrivateKeyParameters SkM, byte[] SkX, byte[] PkM, byte[] PkX);

    private static Expanded Expand(ReadOnlySpan<byte> privateKey)
    {
        if (privateKey.Length != PrivateKeyLength)
            throw new CryptographicException("X-Wing private keys are 32 bytes.");

        // 96 bytes of SHAKE256 output: 64 for the ML-KEM seed, 32 for the X25519 scalar.
        var expanded = new byte[96];
        var shake = new ShakeDigest(256);
        shake.BlockUpdate(privateKey);
        shake.OutputFinal(expanded);

        try
        {
            byte[] seedM = expanded[..64];
            byte[] skX = expanded[64..96];

            var priv = MLKemPrivateKeyParameters.FromSeed(MLKemParameters.ml_kem_768, seedM);
            var pkX = new byte[SharedSecretLength];
            // X25519 clamps the scalar itself, so the raw 32 bytes are used.
            X25519.ScalarMultBase(skX, pkX);

            return new Expanded(
                priv,
                skX,
                priv.GetPublicKeyEncoded(),
                pkX);
        }
        finally
        {
            // skX is a separate copy from the range slice, so clearing the buffer leaves the
            // returned scalar intact.
            CryptographicOperations.ZeroMemory(expanded);
        }
    }

    /// <summary>
    /// Hands BouncyCastle fixed bytes in place of randomness, so ML-KEM
    /// encapsulation is reproducible from a seed.
    /// </summary>
    private sealed class FixedRandomGenerator(byte[] bytes) : Org.BouncyCastle.Crypto.Prng.IRandomGenerator
    {
        private byte[] _bytes = bytes;
        private int _offset;

        /// <summary>
        /// Seeding is ignored so output depends only on the fixed bytes.
        /// </summary>
        public void AddSeedMaterial(byte[] seed)
        {
        }

        public void AddSeedMaterial(ReadOnlySpan<byte> seed)
        {
        }

        public void AddSeedMaterial(long seed)
        {
        }

        public void NextBytes(byte[] bytes) => NextBytes(bytes.AsSpan());

        public void NextBytes(byte[] bytes, int start, int len) =>
            NextBytes(bytes.AsSpan(start, len));

        public void NextBytes(Span<byte> output)
        {
            if (_offset + output.Length > _bytes.Length)
                throw new InvalidOperationException("Fixed randomness exhausted.");
            _bytes.AsSpan(_offset, output.Length).CopyTo(output);
            _offset += output.Length;
        }
    }
}
