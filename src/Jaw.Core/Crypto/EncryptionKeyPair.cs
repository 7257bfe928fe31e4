/*
 * Holds an X-Wing private key and derives its public key once, when the object is built. Keys come
 * from Generate or from Import of a 32-byte private key, and Dispose wipes the private copy.
 */
using System.Security.Cryptography;
using Org.BouncyCastle.Crypto.Parameters;

namespace Jaw.Core.Crypto;

public sealed class EncryptionKeyPair : IDisposable
{
    private readonly byte[] _privateKey;

    private EncryptionKeyPair(byte[] privateKey)
    {
        _privateKey = privateKey;
        PublicKey = XWing.DerivePublicKey(privateKey);
    }

    public byte[] PublicKey { get; }

    public static EncryptionKeyPair Generate() => new(XWing.GeneratePrivateKey());

    /// <summary>Rebuilds a key pair from its private key.</summary>
    public static EncryptionKeyPair Import(ReadOnlySpan<byte> privateKey)
    {
        if (privateKey.Length != XWing.PrivateKeyLength)
        {
            throw new ArgumentException("X-Wing private keys are 32 bytes.", nameof(privateKey));
        }

        // Copies the span, so later changes to the caller's buffer do not reach this key pair.
        return new EncryptionKeyPair(privateKey.ToArray());
    }

    public byte[] ExportPrivateKey() => (byte[])_privateKey.Clone();

    internal ReadOnlySpan<byte> PrivateKey => _privateKey;

    public void Dispose() => CryptographicOperations.ZeroMemory(_privateKey);
}
