using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Microsoft.Extensions.Logging;

namespace Jaw.Server;

/// <summary>
/// A node's persistent Ed25519 key, which doubles as its network identity.
/// </summary>
/// <remarks>
/// Security rationale: the private key is the node's long-term secret. It is written
/// once, for owner-only access, and it is generated exactly once. If the key file turns
/// out to be invalid, we refuse to start rather than silently minting a new identity,
/// because a fresh key changes the node's ID and would invalidate every contact,
/// relationship and server that trusts the old one.
/// </remarks>
public sealed class NodeIdentity : IDisposable
{
    private const string KeyFileName = "node.key";

    private NodeIdentity(SigningKeyPair key) => Key = key;

    /// <summary>The node's signing keypair.</summary>
    public SigningKeyPair Key { get; }

    /// <summary>The node ID — the Ed25519 public key.</summary>
    public NodeId Id => new(Key.PublicKey);

    /// <summary>
    /// Loads the node's key from <paramref name="dataDirectory"/>, generating and
    /// persisting one if it does not exist yet.
    /// </summary>
    /// <exception cref="IOException">The key file exists but cannot be read.</exception>
    /// <exception cref="InvalidDataException">The key file exists but is not a valid key.</exception>
    public static NodeIdentity LoadOrCreate(string dataDirectory, ILogger logger)
    {
        // The logger is checked first so a null fails before the directory or key file is touched.
        ArgumentNullException.ThrowIfNull(logger);

        SecretFile.EnsureDirectory(dataDirectory);

        var path = Path.Combine(dataDirectory, KeyFileName);

        // Existence alone picks the branch: an existing but broken file throws below and never
        // falls through to generation.
        if (File.Exists(path))
        {
            // A readable, correctly-shaped key file is not proof of how it is protected.
            // Say so, but do not refuse to start: the operator may have deliberately
            // shared the node's data directory.
            if (SecretFile.DescribeExposure(path) is { } exposure)
                NodeLog.KeyFileExposed(logger, path, exposure);

            var encoded = File.ReadAllBytes(path);

            // Checked before import so a truncated or padded file stops startup instead of
            // becoming a different identity.
            if (encoded.Length != SigningKeyPair.PrivateKeyLength)
            {
                throw new InvalidDataException(
                    $"Node key file {path} is {encoded.Length} bytes, expected {SigningKeyPair.PrivateKeyLength}. " +
                    $"Restore it from a backup, or move it aside to create a new node identity.");
            }

            var existing = new NodeIdentity(SigningKeyPair.Import(encoded));
            // Zeroed only after Import has consumed the bytes; if Import throws, this buffer is
            // not cleared.
            CryptographicOperations.ZeroMemory(encoded);

            NodeLog.LoadedIdentity(logger, existing.Id);
            return existing;
        }

        // Reached only when no key file exists, so a new identity is created once per data
        // directory.
        var key = SigningKeyPair.Generate();
        var secret = key.ExportPrivateKey();

        // The buffer is zeroed whether or not the write succeeds; on failure no identity is
        // returned.
        try
        {
            SecretFile.WriteNew(path, secret);
        }
        finally
        {
            // The file now holds the secret; the in-memory copy is no longer needed.
            CryptographicOperations.ZeroMemory(secret);
        }

        // Built only after the write returned, so a created identity always has its key on disk.
        var created = new NodeIdentity(key);
        NodeLog.CreatedIdentity(logger, created.Id, path);
        return created;
    }

    /// <inheritdoc />
    public void Dispose() => Key.Dispose();
}

/// <summary>Log messages for <see cref="NodeIdentity"/>.</summary>
/// <remarks>
/// Source-generated so message templates are checked at compile time and logging an
/// identity costs no allocation when the level is disabled.
/// </remarks>
internal static partial class NodeLog
{
    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Loaded node identity {NodeId}")]
    public static partial void LoadedIdentity(ILogger logger, NodeId nodeId);

    [LoggerMessage(
        Level = LogLevel.Information,
        Message = "Created new node identity {NodeId} at {Path} (owner-only access)")]
    public static partial void CreatedIdentity(ILogger logger, NodeId nodeId, string path);

    [LoggerMessage(
        Level = LogLevel.Warning,
        Message = "Node key file {Path} is not private: {Exposure}. " +
                  "Anyone who can read it can impersonate this node; restrict it to the account running Jaw.")]
    public static partial void KeyFileExposed(ILogger logger, string path, string exposure);
}
