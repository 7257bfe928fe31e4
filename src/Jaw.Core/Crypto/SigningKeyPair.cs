namespace Jaw.Core.Crypto;

using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;
using Org.BouncyCastle.Crypto.Signers;
using Org.BouncyCastle.Security;

/// <summary>
/// An Ed25519 signing key pair.
/// </summary>
/// <remarks>
/// A 32-byte seed, 32-byte public keys, 64-byte deterministic signatures, and
/// no signing-time randomness to get wrong.
/// </remarks>
public sealed class SigningKeyPair : IDisposable
{
    /// <summary>The length of a private key (the seed) in bytes.</summary>
    public const int PrivateKeyLength = 32;

    /// <summary>The length of a signature in bytes.</summary>
    public const int SignatureLength = 64;

    /// <summary>
    /// Ed25519 is deterministic, so signing the same message twice gives identical signatures.
    /// </summary>
    private readonly Ed25519PrivateKeyParameters _private;
    private readonly byte[] _seed;

    private SigningKeyPair(Ed25519PrivateKeyParameters privateKey)
    {
        _private = privateKey;
        // A separate copy of the seed, so Dispose and ExportPrivateKey work on bytes this class
        // owns.
        _seed = privateKey.GetEncoded();
        PublicKey = new PublicKey(privateKey.GeneratePublicKey().GetEncoded());
    }

    /// <summary>This pair's public key — safe to publish.</summary>
    public PublicKey PublicKey { get; }

    /// <summary>Creates a fresh Ed25519 key pair.</summary>
    public static SigningKeyPair Generate() => new(new Ed25519PrivateKeyParameters(new SecureRandom()));

    /// <summary>Restores a key pair from a previously exported private key (its 32-byte seed).</summary>
    public static SigningKeyPair Import(ReadOnlySpan<byte> privateKey)
    {
        if (privateKey.Length != PrivateKeyLength)
            throw new ArgumentException($"Ed25519 private keys are {PrivateKeyLength} bytes.", nameof(privateKey));
        // The span is copied to an array; the caller's buffer is not retained.
        return new SigningKeyPair(new Ed25519PrivateKeyParameters(privateKey.ToArray(), 0));
    }

    /// <summary>The private key (seed) as exported bytes. Treat as secret.</summary>
    public byte[] ExportPrivateKey() => (byte[])_seed.Clone();

    /// <summary>Signs <paramref name="message"/>.</summary>
    public byte[] Sign(ReadOnlySpan<byte> message)
    {
        // A fresh signer per call keeps Sign free of shared mutable state between calls.
        var signer = new Ed25519Signer();
        signer.Init(true, _private);
        signer.BlockUpdate(message);
        return signer.GenerateSignature();
    }

    /// <summary>Verifies <paramref name="signature"/> over <paramref name="message"/> against <paramref name="publicKey"/>.</summary>
    public static bool Verify(PublicKey publicKey, ReadOnlySpan<byte> message, ReadOnlySpan<byte> signature)
    {
        ArgumentNullException.ThrowIfNull(publicKey);
        // Wrong-length signatures return false instead of throwing, matching the bool contract.
        if (signature.Length != SignatureLength) return false;
        Ed25519PublicKeyParameters pub;
        // A public key the library rejects counts as a failed verification rather than an
        // exception.
        try { pub = new Ed25519PublicKeyParameters(publicKey.Bytes); }
        catch (ArgumentException) { return false; }
        var verifier = new Ed25519Signer();
        verifier.Init(false, pub);
        verifier.BlockUpdate(message);
        return verifier.VerifySignature(signature.ToArray());
    }

    /// <summary>Clears the seed copy held here. The BouncyCastle key object itself is not zeroed.</summary>
    public void Dispose() => CryptographicOperations.ZeroMemory(_seed);
}
