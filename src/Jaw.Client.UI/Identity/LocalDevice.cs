using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Records;
namespace Jaw.Client.UI.Identity;

/// <summary>
/// This browser's identity: the user's master key (only on the account's first device; linked
/// devices don't hold it), a device key that signs for this device, and the X25519 key its peers
/// encrypt to. Secrets are exported as one CBOR array: v2 is domain-separated and may carry a null
/// master key; v1 and a bare 32-byte signing seed are still accepted on import.
/// </summary>
public sealed partial class LocalDevice : IDisposable
{
    const string SecretsDomainV1 = "jaw/device-secrets/v1";
    const string SecretsDomain = "jaw/device-secrets/v2";

    LocalDevice(UserId user, SigningKeyPair? identity, SigningKeyPair deviceKey, EncryptionKeyPair encryption, string displayName)
    {
        UserId = user;
        IdentityKey = identity;
        DeviceKey = deviceKey ?? throw new ArgumentNullException(nameof(deviceKey));
        Encryption = encryption ?? throw new ArgumentNullException(nameof(encryption));
        DisplayName = displayName ?? throw new ArgumentNullException(nameof(displayName));
    }

    /// <summary>The user's master signing key; present only on an account's first device.</summary>
    public SigningKeyPair? IdentityKey { get; }

    /// <summary>
    /// The master key (key-intrinsic signatures). Throws on a linked device, which holds
    /// only its device key.
    /// </summary>
    public SigningKeyPair Identity => IdentityKey ?? throw new InvalidOperationException(
        "This is a linked device; only the account's main device holds the master key.");

    public bool HasIdentity => IdentityKey is not null;

    public SigningKeyPair DeviceKey { get; }

    public EncryptionKeyPair Encryption { get; }

    public string DisplayName { get; private set; }

    public UserId UserId { get; }

    /// <summary>
    /// Changes the display name in memory. Display names are at most 64 characters.
    /// </summary>
    public void Rename(string displayName)
    {
        ArgumentNullException.ThrowIfNull(displayName);
        if (displayName.Length > 64)
            throw new ArgumentException($"Display names are at most {64} characters.", nameof(displayName));
        DisplayName = displayName;
    }

    /// <summary>Creates the account's first device, bound to an existing identity.</summary>
    public static LocalDevice CreateFor(SigningKeyPair identity, string displayName)
        => new(new UserId(identity.PublicKey), identity, SigningKeyPair.Generate(), EncryptionKeyPair.Generate(), displayName);

    /// <summary>
    /// Creates a linked device for an account that already exists: it holds its own device key
    /// and encryption key, but no master key.
    /// </summary>
    public static LocalDevice CreateLinked(UserId user, SigningKeyPair deviceKey, EncryptionKeyPair encryption, string displayName)
        => new(user, null, deviceKey, encryption, displayName);

    /// <summary>This device's certificate, signed with the account's master key.</summary>
    public DeviceCertificate Certificate(DateTimeOffset now)
        => DeviceCertificate.Create(Identity, DeviceKey.PublicKey, Encryption.PublicKey, now);

    /// <summary>
    /// A <see cref="UserRecord"/> and <see cref="DeviceList"/> to register: the list is the
    /// account's current one (the caller passes the last fetched) with this device added. The
    /// sequence is at least the current time in milliseconds and always strictly above the
    /// existing list's, so the new list is newer than the one it replaces.
    /// An account holds at most four devices. At the cap this fails with
    /// <see cref="DeviceLimitException"/> unless <paramref name="replaceOldest"/> is set, in which
    /// case the oldest devices are dropped to make room for this one.
    /// </summary>
    public (UserRecord Record, DeviceList List) BuildRegistration(NodeId homeNode, DateTimeOffset now, DeviceList? existing = null, bool replaceOldest = false)
    {
        ArgumentNullException.ThrowIfNull(homeNode);
        // The sequence is the current time in milliseconds unless the existing list is already at
        // or past it; then it is the existing sequence plus one. With an existing sequence of 5000
        // and now at 4000 ms, the new one is 5001.
        ulong sequence = Math.Max((ulong)now.ToUnixTimeMilliseconds(), (existing?.Sequence ?? 0) + 1);
        var devices = EncryptionTargets.For(UserId, existing)
            .Where(d => d.DeviceKey != DeviceKey.PublicKey)   // re-registering this device replaces its certificate
            .OrderBy(d => d.IssuedAt).ToList();
        // The cap is four, and this device's certificate is appended afterwards, so at most three
        // others may remain.
        if (devices.Count >= 4)
        {
            if (!replaceOldest)
                throw new DeviceLimitException(devices);
            // The list is sorted oldest first, so this keeps the three newest. With five existing,
            // the two oldest go.
            devices = devices[^(4 - 1)..];   // make room for this one
        }
        devices = devices.Append(Certificate(now)).ToList();
        // Both records are signed with the master key, so this throws on a linked device.
        return (UserRecord.Create(Identity, DisplayName, [homeNode], sequence, now),
                DeviceList.Create(Identity, devices, sequence, now));
    }

    /// <summary>Serialised form: [domain, userKey, identityKey | null, deviceKey, encryptionKey, displayName].</summary>
    public byte[] ExportSecrets()
    {
        // These arrays hold private key bytes and are zeroed in the finally block even if encoding
        // throws.
        byte[]? id = IdentityKey?.ExportPrivateKey();
        byte[] dev = DeviceKey.ExportPrivateKey(), enc = Encryption.ExportPrivateKey();
        try
        {
            // Canonical mode with a fixed-length array gives one deterministic encoding for the
            // same secrets.
            var writer = new CborWriter(CborConformanceMode.Canonical, convertIndefiniteLengthEncodings: false, allowMultipleRootLevelValues: false);
            writer.WriteStartArray(6);
            writer.WriteTextString(SecretsDomain);
            writer.WriteByteString(UserId.Key.Bytes);
            // A linked device writes null in place of the master key, which is why v2 allows it.
            if (id is null) writer.WriteNull(); else writer.WriteByteString(id);
            writer.WriteByteString(dev);
            writer.WriteByteString(enc);
            writer.WriteTextString(DisplayName);
            writer.WriteEndArray();
            return writer.Encode();
        }
        finally
        {
            if (id is not null) CryptographicOperations.ZeroMemory(id);
            CryptographicOperations.ZeroMemory(dev);
            CryptographicOperations.ZeroMemory(enc);
        }
    }

    /// <summary>Parses persisted secrets. Accepts v2, v1, and a bare 32-byte signing seed,
    /// which is reported as <paramref name="upgraded"/>.</summary>
    public static LocalDevice ImportSecrets(byte[] secrets, out bool upgraded)
    {
        ArgumentNullException.ThrowIfNull(secrets);
        // A 32-byte input is read as a bare signing seed and becomes a first device with an empty
        // display name. The caller is told through upgraded, so it can store the secrets again in
        // the current format.
        if (secrets.Length == 32)
        {
            upgraded = true;
            return CreateFor(SigningKeyPair.Import(secrets), "");
        }

        upgraded = false;
        byte[]? id = null;
        // These start as empty arrays so the finally block can zero them even when parsing fails
        // early.
        byte[] dev = [], enc = [];
        try
        {
            var reader = new CborReader(secrets, CborConformanceMode.Canonical);
            reader.ReadStartArray();
            string? domain = reader.ReadTextString();
            UserId? claimedUser = null;
            if (domain == SecretsDomain)
            {
                // Only v2 carries the user key. v1 goes straight to the master key, which must be
                // a byte string there and can't be null.
                claimedUser = new UserId(new PublicKey(reader.ReadByteString()));
                if (reader.PeekState() == CborReaderState.Null) reader.ReadNull();
                else id = reader.ReadByteString();
            }
            else if (domain == SecretsDomainV1)
                id = reader.ReadByteString();
            else
                throw new FormatException("Unknown secrets format.");
            dev = reader.ReadByteString();
            enc = reader.ReadByteString();
            string displayName = reader.ReadTextString();
            // This throws if the array holds extra items, so trailing fields are rejected instead
            // of ignored.
            reader.ReadEndArray();

            SigningKeyPair? identity = id is null ? null : SigningKeyPair.Import(id);
            // When both are present, the stored user key must match the master key's public key. A
            // mismatch is rejected, and the imported key is disposed before the exception is
            // thrown.
            if (identity is not null && claimedUser is not null && new UserId(identity.PublicKey) != claimedUser)
            {
                identity.Dispose();
                throw new FormatException("The master key doesn't match the account.");
            }
            // For v1, the user id comes from the master key. v1 always holds one, because a null
            // there fails in ReadByteString.
            return new LocalDevice(claimedUser ?? new UserId(identity!.PublicKey),
                identity, SigningKeyPair.Import(dev), EncryptionKeyPair.Import(enc), displayName);
        }
        catch (Exception exception) when (exception is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("Malformed device secrets.", exception);
        }
        finally
        {
            if (id is not null) CryptographicOperations.ZeroMemory(id);
            CryptographicOperations.ZeroMemory(dev);
            CryptographicOperations.ZeroMemory(enc);
        }
    }

    public void Dispose()
    {
        // The master key is null on a linked device, so only it is disposed conditionally.
        IdentityKey?.Dispose();
        DeviceKey.Dispose();
        Encryption.Dispose();
    }
}
