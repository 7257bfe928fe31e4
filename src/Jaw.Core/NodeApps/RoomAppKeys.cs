using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Crypto;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Org.BouncyCastle.Crypto.Digests;
using Org.BouncyCastle.Crypto.Generators;
using Org.BouncyCastle.Crypto.Parameters;

namespace Jaw.Core.NodeApps;

/// <summary>
/// HKDF info labels for deriving a room app's session key and per-viewer
/// pseudonym.
///
/// One room app node holds a single long-lived per-(app, channel) signing key
/// (<see cref="NodeAppChannel.IssueIdentity"/>), which authors every viewer
/// in the channel. That single key is a durable per-(app, channel) pseudonym:
/// it would link a viewer's actions across rooms, and it can't be rotated by
/// reissuing the channel identity (that would invalidate every other viewer
/// holding the current one).
///
/// Instead, one level deeper: a per-room-per-session key, HKDF-expanded from
/// the channel key, rotated on new room entry.
/// <list type="bullet">
/// <item>
/// <description>
/// <see cref="SessionInfo"/>: the session server re-derives the session key
/// from the channel key and structural ACL facts (room, place, originating
/// app) — no long-lived key state beyond the channel key itself.
/// </description>
/// </item>
/// <item>
/// <description>
/// <see cref="PseudonymInfo"/>: the wrapper re-derives the per-viewer
/// pseudonym from an extension's long-lived per-(app, channel) key, salted
/// with the session public key, so a new session yields a new pseudonym.
/// </description>
/// </item>
/// </list>
/// </summary>
public static class RoomAppKeys
{
    /// <summary>
    /// HKDF-expand info for deriving the per-room-per-session key from the
    /// per-(app, channel) key. Versioned: bump on an incompatible derivation
    /// change.
    /// </summary>
    public const string SessionInfo = "jaw/nodeapp-room-session/v1";

    /// <summary>
    /// HKDF-expand info for deriving the per-viewer pseudonym from the
    /// per-(app, channel) key, salted with the per-room session key.
    /// </summary>
    public const string PseudonymInfo = "jaw/nodeapp-pseudonym/v1";

    /// <summary>
    /// Derives the app's per-room-per-session signing key:
    /// HKDF(channelEpoch, salt = SHA-256(CBOR([room, place, app])),
    /// info = "jaw/nodeapp-room-session/v1") expanded into a deterministic
    /// Ed25519 key.
    ///
    /// The channel key (one level above this one in the derivation chain) is
    /// the input rather than
    /// <see cref="NodeAppChannel.IssueIdentity"/>'s output, so the session
    /// server — which holds the channel key and checks structural facts
    /// itself — can re-derive it with no state of its own.
    /// </summary>
    /// <param name="room">The room object the session runs in.</param>
    /// <param name="place">The place within the room, opaque to the pipeline.</param>
    /// <param name="app">The app's stable pipeline identity.</param>
    /// <param name="channelEpoch">
    /// The deployment channel epoch whose key the session key is derived from.
    /// </param>
    public static SigningKeyPair SessionKey(SealedObjectId room, string place, PublicKey app, EpochKey channelEpoch)
    {
        // All four inputs are required. Null is rejected here, but an empty place string is
        // accepted and still produces a distinct salt.
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(place);
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(channelEpoch);

        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        // Each field goes into CBOR as a typed, length-prefixed item, so distinct (room, place,
        // app) triples never encode to the same bytes, as plain concatenation could.
        writer.WriteByteString(room.Bytes);
        writer.WriteTextString(place);
        writer.WriteByteString(app.Bytes);
        writer.WriteEndArray();
        // Hashing fixes the salt at 32 bytes however long the place string is. The session key
        // therefore depends on every structural fact, and a change to any one of them yields an
        // unrelated key.
        var salt = SHA256.HashData(writer.Encode());
        return Derive(channelEpoch.Key, salt, SessionInfo);
    }

    /// <summary>
    /// Derives the per-viewer pseudonym for one (room, session): HKDF(per-app
    /// key seed, salt = session public key bytes,
    /// info = "jaw/nodeapp-pseudonym/v1") expanded into a deterministic
    /// Ed25519 key.
    ///
    /// The session public key is the salt, so rotating the session key (a new
    /// room entry) rotates the pseudonym too.
    /// </summary>
    /// <param name="perAppKey">
    /// The app's long-lived per-(app, channel) signing key
    /// (<see cref="NodeAppChannel.IssueIdentity"/>'s private half).
    /// </param>
    /// <param name="session">
    /// The per-room-per-session public key
    /// (<see cref="ChannelSequence.NodeActor"/>'s subject).
    /// </param>
    public static SigningKeyPair Pseudonym(SigningKeyPair perAppKey, PublicKey session)
    {
        ArgumentNullException.ThrowIfNull(perAppKey);
        ArgumentNullException.ThrowIfNull(session);

        // HKDF's input keying material is the per-(app, channel key) private
        // half's raw seed bytes.
        var seed = perAppKey.ExportPrivateKey();
        try
        {
            // The salt is the session public key, not the session private key, so the wrapper
            // never needs the session secret to re-derive a viewer's pseudonym.
            return Derive(seed, session.Bytes.ToArray(), PseudonymInfo);
        }
        finally
        {
            // The exported seed is a fresh secret copy, so it is wiped even when derivation
            // throws.
            CryptographicOperations.ZeroMemory(seed);
        }
    }

    /// <summary>
    /// HKDF-expands <paramref name="key"/> and <paramref name="salt"/> (with
    /// <paramref name="info"/>) into a deterministic Ed25519 signing keypair.
    /// </summary>
    private static SigningKeyPair Derive(byte[] key, byte[] salt, string info)
    {
        // 32 bytes is the Ed25519 seed length. The same (key, salt, info) always expands to the
        // same seed, which is what lets the session server and wrapper re-derive keys without
        // storing them.
        var expanded = new byte[32];
        var hkdf = new HkdfBytesGenerator(new Sha256Digest());
        hkdf.Init(
            new HkdfParameters(key, salt, System.Text.Encoding.UTF8.GetBytes(info)));
        hkdf.GenerateBytes(expanded, 0, expanded.Length);
        try
        {
            return SigningKeyPair.Import(expanded);
        }
        finally
        {
            // The expanded seed is zeroed after import whether or not import succeeds, so key
            // material does not linger in this buffer.
            CryptographicOperations.ZeroMemory(expanded);
        }
    }
}
