/*
 * Encrypts a secret under a passphrase and stores it as a canonical CBOR array of domain string,
 * Argon2id parameters, salt, nonce and ciphertext. Seal draws a fresh salt and nonce and derives a
 * 32-byte key from the NFC-normalized passphrase with Argon2id. It then encrypts with
 * ChaCha20-Poly1305, using associated data built from the domain, parameters and salt. TryOpen
 * parses the same layout and checks parameter limits and field lengths before it pays for key
 * derivation, then decrypts. Malformed, foreign or wrongly keyed input yields false rather than an
 * exception.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using Org.BouncyCastle.Crypto;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;
using ChaCha20Poly1305 = Org.BouncyCastle.Crypto.Modes.ChaCha20Poly1305;

namespace Jaw.Core.Crypto;

public sealed record VaultParameters(int MemoryKiB, int Iterations, int Parallelism)
{
    /// <summary>
    /// The defaults are 19 × 1024 = 19456 KiB of memory, two passes and one lane.
    /// </summary>
    public static VaultParameters Default { get; } = new(MemoryKiB: 19 * 1024, Iterations: 2, Parallelism: 1);

    /// <summary>
    /// Both sealing and opening check these bounds, so a vault header cannot make TryOpen use more
    /// than 1024 × 1024 KiB of memory, 16 iterations or 8 lanes.
    /// </summary>
    internal bool IsWithinLimits =>
        MemoryKiB is >= 8 and <= 1024 * 1024 &&
        Iterations is >= 1 and <= 16 &&
        Parallelism is >= 1 and <= 8;
}

public static class KeyVault
{
    public const string Domain = "jaw/key-vault/v1";
    private const string Kdf = "argon2id";
    private const int SaltLength = 16;
    private const int NonceLength = 12;
    private const int KeyLength = 32;
    private const int TagBits = 128;

    public static byte[] Seal(ReadOnlySpan<byte> secret, string passphrase, VaultParameters parameters)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        ArgumentNullException.ThrowIfNull(parameters);
        if (!parameters.IsWithinLimits)
        {
            throw new ArgumentOutOfRangeException(nameof(parameters), "Argon2 parameters are outside the supported range.");
        }

        var salt = RandomNumberGenerator.GetBytes(SaltLength);
        var nonce = RandomNumberGenerator.GetBytes(NonceLength);
        var key = DeriveKey(passphrase, salt, parameters);

        try
        {
            var cipher = new ChaCha20Poly1305();
            // The associated data repeats the domain, parameters and salt that the envelope stores
            // in the clear. Changing any of them makes the tag check in TryOpen fail.
            cipher.Init(true, new AeadParameters(new KeyParameter(key), TagBits, nonce, AssociatedData(parameters, salt)));
            var ciphertext = new byte[cipher.GetOutputSize(secret.Length)];
            var written = cipher.ProcessBytes(secret, ciphertext);
            cipher.DoFinal(ciphertext.AsSpan(written));

            var writer = new CborWriter(CborConformanceMode.Canonical);
            writer.WriteStartArray(5);
            writer.WriteTextString(Domain);
            WriteParameters(writer, parameters);
            writer.WriteByteString(salt);
            writer.WriteByteString(nonce);
            writer.WriteByteString(ciphertext);
            writer.WriteEndArray();
            return writer.Encode();
        }
        finally
        {
            // The derived key is wiped whether encryption and encoding succeed or throw.
            CryptographicOperations.ZeroMemory(key);
        }
    }

    public static bool TryOpen(ReadOnlySpan<byte> vault, string passphrase, out byte[] secret)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        // This is set before any check, so every false return leaves secret as an empty array.
        secret = [];

        VaultParameters parameters;
        byte[] salt;
        byte[] nonce;
        byte[] ciphertext;
        try
        {
            // Canonical mode makes the reader reject non-canonical encodings, and ReadEndArray
            // throws if items follow the ciphertext. Both cases land in the catch below.
            var reader = new CborReader(vault.ToArray(), CborConformanceMode.Canonical);
            reader.ReadStartArray();
            if (reader.ReadTextString() != Domain) return false;
            parameters = ReadParameters(reader);
            salt = reader.ReadByteString();
            nonce = reader.ReadByteString();
            ciphertext = reader.ReadByteString();
            reader.ReadEndArray();
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or FormatException)
        {
            return false;
        }

        // This check runs before DeriveKey, so a header with out-of-range costs or wrong salt or
        // nonce sizes is rejected cheaply. The ciphertext must hold at least the 16-byte tag.
        if (!parameters.IsWithinLimits || salt.Length != SaltLength || nonce.Length != NonceLength || ciphertext.Length < TagBits / 8)
        {
            return false;
        }

        var key = DeriveKey(passphrase, salt, parameters);
        try
        {
            var cipher = new ChaCha20Poly1305();
            cipher.Init(false, new AeadParameters(new KeyParameter(key), TagBits, nonce, AssociatedData(parameters, salt)));
            var plaintext = new byte[cipher.GetOutputSize(ciphertext.Length)];
            var written = cipher.ProcessBytes(ciphertext, plaintext);
            cipher.DoFinal(plaintext.AsSpan(written));
            secret = plaintext;
            return true;
        }
        catch (InvalidCipherTextException)
        {
            // A wrong passphrase and tampered ciphertext or header both end here, so the caller
            // cannot tell them apart.
            return false;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(key);
        }
    }

    internal static byte[] Argon2id(byte[] password, byte[] salt, VaultParameters parameters, int outputLength, byte[]? secret = null, byte[]? associatedData = null)
    {
        var builder = new Argon2Parameters.Builder(Argon2Parameters.Argon2id)
            .WithVersion(Argon2Parameters.Version13)
            .WithMemoryAsKB(parameters.MemoryKiB)
            .WithIterations(parameters.Iterations)
            .WithParallelism(parameters.Parallelism)
            .WithSalt(salt);
        // The optional secret and associated data are extra Argon2 inputs; DeriveKey passes
        // neither.
        if (secret is not null)
        {
            builder = builder.WithSecret(secret);
        }

        if (associatedData is not null)
        {
            builder = builder.WithAdditional(associatedData);
        }

        var generator = new Argon2BytesGenerator();
        generator.Init(builder.Build());
        var output = new byte[outputLength];
        generator.GenerateBytes(password, output);
        return output;
    }

    private static byte[] DeriveKey(string passphrase, byte[] salt, VaultParameters parameters)
    {
        // Normalizing to form C makes composed and decomposed spellings of the same accented text
        // derive the same key.
        var password = System.Text.Encoding.UTF8.GetBytes(passphrase.Normalize(NormalizationForm.FormC));
        try
        {
            return Argon2id(password, salt, parameters, KeyLength);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(password);
        }
    }

    private static byte[] AssociatedData(VaultParameters parameters, byte[] salt)
    {
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(3);
        writer.WriteTextString(Domain);
        WriteParameters(writer, parameters);
        writer.WriteByteString(salt);
        writer.WriteEndArray();
        return writer.Encode();
    }

    private static void WriteParameters(CborWriter writer, VaultParameters parameters)
    {
        writer.WriteStartArray(4);
        writer.WriteTextString(Kdf);
        writer.WriteInt32(parameters.MemoryKiB);
        writer.WriteInt32(parameters.Iterations);
        writer.WriteInt32(parameters.Parallelism);
        writer.WriteEndArray();
    }

    /// <summary>
    /// Fields are read in the order WriteParameters writes them: KDF name, memory, iterations,
    /// parallelism. Any other KDF name throws FormatException, which TryOpen turns into false.
    /// </summary>
    private static VaultParameters ReadParameters(CborReader reader)
    {
        reader.ReadStartArray();
        if (reader.ReadTextString() != Kdf)
        {
            throw new FormatException("Unsupported key derivation function.");
        }

        var parameters = new VaultParameters(reader.ReadInt32(), reader.ReadInt32(), reader.ReadInt32());
        reader.ReadEndArray();
        return parameters;
    }
}
