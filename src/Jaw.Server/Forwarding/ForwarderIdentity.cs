using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Forwarding;
using Jaw.Core.Identity;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Forwarding;

/// <summary>
/// The instance's forwarder keys. They rotate on a timer and are kept in a private file, and
/// the previous set keeps answering for <see cref="ForwarderOptions.Overlap"/> after a rotation,
/// so a profile carrying the older keys does not stop working the moment they change.
/// </summary>
public sealed partial class ForwarderIdentity : IDisposable
{
    private const string FileName = "forwarder.key";
    private const string FileDomain = "jaw/state/forwarder-keys/v1";

    private readonly ForwarderOptions _options;
    private readonly TimeProvider _time;
    private readonly ILogger<ForwarderIdentity> _logger;
    private readonly string _path;
    private readonly Lock _lock = new();
    private readonly List<KeySet> _sets = [];

    public ForwarderIdentity(NodeDataPaths paths, ForwarderOptions options, TimeProvider time, ILogger<ForwarderIdentity> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _options = options ?? throw new ArgumentNullException(nameof(options));
        _time = time ?? throw new ArgumentNullException(nameof(time));
        _logger = logger ?? throw new ArgumentNullException(nameof(logger));
        _path = Path.Combine(paths.DataDirectory, FileName);
        Load();
        // A rotation that was due while the node was down is made before anything asks, so
        // nobody is ever given keys that are already past their expiry.
        RotateIfDue();
    }

    /// <summary>Whether this instance serves a forwarding profile at all.</summary>
    public bool Enabled => _options.Enabled;

    /// <summary>
    /// The sets still in force, newest first.
    /// </summary>
    public IReadOnlyList<KeySet> Usable
    {
        get
        {
            var now = _time.GetUtcNow();
            using var scope = _lock.EnterScope();
            // Only the newest set and the one before it exist. The older set stays usable while
            // the newest is younger than Overlap. With a 1-day overlap, a rotation at noon retires
            // the previous set at noon the next day.
            return [.. _sets.Where((s, i) => i == 0 || now - _sets[0].CreatedAt < _options.Overlap)];
        }
    }

    /// <summary>The public keys of every usable set, for carrying in the profile.</summary>
    public IReadOnlyList<ForwarderKeys> PublicKeys
    {
        get
        {
            if (!Enabled) { return []; }
            // Each key carries its own expiry, so a peer can drop the older set without asking
            // again.
            return [.. Usable.Select(set => new ForwarderKeys(set.Signing.PublicKey, set.Encryption.PublicKey, ExpiryOf(set).ToUnixTimeMilliseconds()))];
        }
    }

    /// <summary>The block the profile carries for the newest usable set.</summary>
    public Core.Profiles.ForwarderInfo Info
    {
        get
        {
            // Usable always holds the newest set once the constructor has rotated, so index 0 is
            // present.
            var newest = Usable[0];
            var keys = new ForwarderKeys(newest.Signing.PublicKey, newest.Encryption.PublicKey, ExpiryOf(newest).ToUnixTimeMilliseconds());
            return new Core.Profiles.ForwarderInfo(Enabled, keys.Hash(), keys.ExpiresAt, _options.MaxRequestsPerMinute);
        }
    }

    /// <summary>
    /// A set is handed out for RotateEvery and keeps answering for Overlap after it. With 7 days
    /// and 1 day, a set made at day 0 expires at day 8.
    /// </summary>
    private DateTimeOffset ExpiryOf(KeySet set) => set.CreatedAt + _options.RotateEvery + _options.Overlap;

    /// <summary>
    /// Rotates if a set is due. True when new keys were made.
    /// </summary>
    public bool RotateIfDue()
    {
        var now = _time.GetUtcNow();
        using (var scope = _lock.EnterScope())
        {
            // Sets are newest first, so only the newest one's age decides whether a rotation is
            // due.
            if (_sets.Count > 0 && now - _sets[0].CreatedAt < _options.RotateEvery) { return false; }

            var set = new KeySet(SigningKeyPair.Generate(), EncryptionKeyPair.Generate(), now);
            _sets.Insert(0, set);
            // At most two sets are kept. A set older than the previous one can never be in Usable,
            // so it is disposed when dropped.
            while (_sets.Count > 2)
            {
                var last = _sets[^1];
                last.Dispose();
                _sets.RemoveAt(_sets.Count - 1);
            }
            // Saved under the lock, so the file always matches the list as it stands.
            Save();
        }
        // Logged outside the lock so logging never holds up readers of the keys.
        LogRotated();
        return true;
    }

    private void Load()
    {
        if (!File.Exists(_path)) { return; }
        var exposure = SecretFile.DescribeExposure(_path);
        // A readable file with loose permissions is still loaded, with only a warning.
        if (exposure is not null) { LogExposed(_path, exposure); }

        var bytes = File.ReadAllBytes(_path);
        try
        {
            var reader = new CborReader(bytes, CborConformanceMode.Canonical);
            reader.ReadStartArray();
            if (reader.ReadTextString() != FileDomain) { throw new FormatException("Not a forwarder key file."); }
            reader.ReadStartArray();
            while (reader.PeekState() != CborReaderState.EndArray
                && _sets.Count < 2)
            {
                reader.ReadStartArray();
                var createdAt = DateTimeOffset.FromUnixTimeMilliseconds(reader.ReadInt64());
                var signing = reader.ReadByteString();
                var encryption = reader.ReadByteString();
                reader.ReadEndArray();
                _sets.Add(new KeySet(SigningKeyPair.Import(signing), EncryptionKeyPair.Import(encryption), createdAt));
                // The exported private bytes are cleared once imported, so they are not left in
                // memory.
                CryptographicOperations.ZeroMemory(signing);
                CryptographicOperations.ZeroMemory(encryption);
            }
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException or FormatException)
        {
            // A key file that will not read cannot be trusted and also cannot be repaired by
            // hand, so making new keys is the only useful answer.
            LogUnreadable(_path);
            // A partly read file may have added sets, so all are dropped. The constructor's
            // RotateIfDue then makes a fresh set.
            _sets.Clear();
        }
        finally
        {
            // The raw file bytes hold private keys, so they are cleared on every path.
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    private void Save()
    {
        var writer = new CborWriter(CborConformanceMode.Canonical);
        // The layout is [domain, [[createdAt ms, signing, encryption], ...]], which Load reads in
        // the same order.
        writer.WriteStartArray(2);
        writer.WriteTextString(FileDomain);
        writer.WriteStartArray(_sets.Count);
        foreach (var set in _sets)
        {
            var signing = set.Signing.ExportPrivateKey();
            var encryption = set.Encryption.ExportPrivateKey();
            writer.WriteStartArray(3);
            writer.WriteInt64(set.CreatedAt.ToUnixTimeMilliseconds());
            writer.WriteByteString(signing);
            writer.WriteByteString(encryption);
            writer.WriteEndArray();
            CryptographicOperations.ZeroMemory(signing);
            CryptographicOperations.ZeroMemory(encryption);
        }
        writer.WriteEndArray();
        writer.WriteEndArray();

        var bytes = writer.Encode();
        // The file is written whole to a staging name and then moved over the real one, so a crash
        // never leaves a half-written key file in place.
        var stage = _path + ".new";
        try
        {
            SecretFile.EnsureDirectory(Path.GetDirectoryName(_path));
            // Clears a stage left by an earlier failed save, so the new file is made fresh.
            File.Delete(stage);
            SecretFile.WriteNew(stage, bytes);
            File.Move(stage, _path, overwrite: true);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(bytes);
        }
    }

    public void Dispose()
    {
        using var scope = _lock.EnterScope();
        foreach (var set in _sets) { set.Dispose(); }
        _sets.Clear();
    }

    /// <summary>One set of keys and when it was made.</summary>
    public sealed class KeySet(SigningKeyPair signing, EncryptionKeyPair encryption, DateTimeOffset createdAt) : IDisposable
    {
        public SigningKeyPair Signing { get; } = signing;
        public EncryptionKeyPair Encryption { get; } = encryption;
        public DateTimeOffset CreatedAt { get; } = createdAt;

        public void Dispose()
        {
            Signing.Dispose();
            Encryption.Dispose();
        }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Made new forwarder keys (#142); the profile will carry their hash")]
    private partial void LogRotated();

    [LoggerMessage(Level = LogLevel.Warning, Message = "Forwarder key file {Path} is not private: {Exposure}. Restrict it to the account running Jaw.")]
    private partial void LogExposed(string path, string exposure);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Forwarder key file {Path} is unreadable; making new forwarder keys")]
    private partial void LogUnreadable(string path);
}
