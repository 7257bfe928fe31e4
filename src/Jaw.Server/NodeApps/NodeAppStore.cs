/*
 * Keeps the node's hosted apps as an in-memory map from each app's signing public key to its
 * record, backed by one folder per app under the data directory. Install and Update validate a
 * package with Check, then write files before changing the map. Load rebuilds the map from those
 * folders at startup. The other methods read or flip small marker and side files in an app's
 * folder, such as listed, network-off, appid and the claim file. The map is guarded by one lock,
 * while file work runs outside it.
 */
using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Crypto;
using Jaw.Core.Files;
using Jaw.Core.Identity;
using Jaw.Core.NodeApps;
using Jaw.Core.Naming;
using Jaw.NodeApps;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.NodeApps;

/// <summary>Every NodeApp this node hosts. Only the ones the owner has listed show on its peer card.</summary>
public sealed partial class NodeAppStore(NodeDataPaths paths, TimeProvider time, ILogger<NodeAppStore> logger)
{
    /// <summary>How many apps one node will keep at once.</summary>
    public const int MaxApps = 64;

    /// <summary>
    /// Name of the file in an app's folder that holds the encoded handle claim for its app id, read
    /// by AppIdClaimOf and written by SaveAppIdClaim.
    /// </summary>
    private const string AppIdClaimFile = "appid-claim";

    /// <summary>
    /// Guards only _apps; disk reads and writes happen outside it, so a lookup never waits on file
    /// IO.
    /// </summary>
    private readonly Lock _lock = new();
    /// <summary>
    /// Keyed by the app's signing public key, which is also the record's Id and the source of its
    /// folder name.
    /// </summary>
    private readonly Dictionary<PublicKey, InstalledApp> _apps = [];

    /// <summary>Where the apps live.</summary>
    public string AppsDirectory => Path.Combine(paths.DataDirectory, "apps");
    /// <summary>All installed apps.</summary>
    public IReadOnlyList<InstalledApp> All
    {
        get
        {
            lock (_lock)
            {
                List<InstalledApp> apps = [];
                // Copies into a new list sorted by manifest name, ignoring case, so callers get a
                // snapshot that later installs or removals won't change.
                apps.AddRange(_apps.Values.OrderBy(a => a.Manifest.Name, StringComparer.OrdinalIgnoreCase));
                return apps.AsReadOnly();
            }
        }
    }

    /// <summary>By app signing key.</summary>
    public InstalledApp? Get(PublicKey id)
    {
        lock (_lock)
            return _apps.GetValueOrDefault(id);
    }

    /// <summary>Reads every app folder. Folders that can't be used are logged and skipped.</summary>
    public void Load()
    {
        // A node that never installed an app has no apps folder, which leaves the map empty and
        // logs nothing.
        if (!Directory.Exists(AppsDirectory)) return;
        foreach (string folder in Directory.EnumerateDirectories(AppsDirectory))
        {
            try
            {
                string keyFile = Path.Combine(folder, "app.key");
                string packageFile = Path.Combine(folder, "package.JawApp");
                // A folder missing either file is skipped silently, without the warning that
                // damaged folders get.
                if (!File.Exists(keyFile) || !File.Exists(packageFile)) continue;
                using AppKeys keys = ReadKeys(File.ReadAllBytes(keyFile));
                (ContainerHeader? header, AppManifest? manifest, string? script, string? error) = Check(File.ReadAllBytes(packageFile));
                if (error is not null)
                {
                    LogUnloadable(Path.GetFileName(folder), error);
                    continue;
                }
                // The package file's creation time stands in as the install time, since nothing
                // else on disk records it.
                InstalledApp app = new(keys.Signing.PublicKey, folder, header!, manifest!, script!, File.GetCreationTimeUtc(packageFile));
                lock (_lock)
                {
                    _apps[app.Id] = app;
                }
            }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
            {
                LogUnloadable(Path.GetFileName(folder), e.Message);
            }
        }
        LogLoaded(_apps.Count);
    }

    /// <summary>What a package is and whether it can be installed, without installing it.</summary>
    public NodeAppMessages.Preview Preview(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        (ContainerHeader? header, AppManifest? manifest, _, string? error) = Check(package);
        // Check returns a header and manifest whenever it got that far, so a package that fails
        // later, for example on script syntax, still previews with its name and version but with
        // CanInstall false.
        if (header is null || manifest is null)
            return new NodeAppMessages.Preview(error ?? "Not a package.", "", "", null, false, 0, []);
        int fileCount;
        // Reopens the container to count archive entries; an archive that can't be read counts as
        // 0 files rather than failing the preview.
        try { fileCount = PackageArchive.Read(SignedContainer.Open(package).Content).Count; }
        catch (FormatException) { fileCount = 0; }
        return new NodeAppMessages.Preview(error, manifest.Name, header.Version, header.Account.Key, error is null, fileCount, [.. manifest.Abilities()]);
    }

    /// <summary>Installs a package under fresh app keys.</summary>
    public (InstalledApp? App, string? Error) Install(byte[] package)
    {
        ArgumentNullException.ThrowIfNull(package);
        (ContainerHeader? header, AppManifest? manifest, string? script, string? error) = Check(package);
        if (error is not null) return (null, error);
        lock (_lock)
        {
            // The limit is checked under the lock and the lock is then released before the slow
            // file work, so the count is only checked at this moment.
            if (_apps.Count >= MaxApps) return (null, $"This node already hosts {MaxApps} apps.");
        }
        using SigningKeyPair signing = SigningKeyPair.Generate();
        using EncryptionKeyPair encryption = EncryptionKeyPair.Generate();
        // The folder name comes from the newly generated signing key, so each install gets its own
        // folder even when the same package is installed twice.
        string folder = FolderFor(signing.PublicKey);
        try
        {
            SecretFile.EnsureDirectory(AppsDirectory);
            SecretFile.EnsureDirectory(folder);
            // The private keys go into a secret file first; package, data and sessions follow, and
            // an IO failure at any step returns an error without adding the app to the map.
            SecretFile.WriteNew(Path.Combine(folder, "app.key"), WriteKeys(signing, encryption));
            File.WriteAllBytes(Path.Combine(folder, "package.JawApp"), package);
            Directory.CreateDirectory(Path.Combine(folder, "data"));
            Directory.CreateDirectory(Path.Combine(folder, "sessions"));
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LogUnloadable(Path.GetFileName(folder), e.Message);
            return (null, "The app couldn't be saved on this node.");
        }
        // Unlike Load, the install time comes from the injected TimeProvider.
        InstalledApp app = new(signing.PublicKey, folder, header!, manifest!, script!, time.GetUtcNow());
        lock (_lock)
        {
            _apps[app.Id] = app;
        }
        LogInstalled(app.Id, manifest!.Name, header!.Version, header.Account);
        return (app, null);
    }

    /// <summary>The app's signing key and its NodeApp encryption key, opened. Null if the record's folder is gone or unreadable.</summary>
    public (SigningKeyPair Signing, EncryptionKeyPair Encryption)? OpenKeys(PublicKey id)
    {
        ArgumentNullException.ThrowIfNull(id);
        InstalledApp? app = Get(id);
        if (app is null) return null;
        try
        {
            // The raw key bytes are zeroed in the finally after ReadKeys has imported them, so the
            // serialized private keys don't linger in this buffer.
            byte[] blob = File.ReadAllBytes(Path.Combine(app.Folder, "app.key"));
            try
            {
                AppKeys keys = ReadKeys(blob);
                // The returned pairs are not disposed here, so disposing them is left to the
                // caller.
                return (keys.Signing, keys.Encryption);
            }
            finally
            {
                CryptographicOperations.ZeroMemory(blob);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            return null;
        }
    }

    /// <summary>Whether this node lists the app on its peer card.</summary>
    public bool IsListed(PublicKey id)
    {
        InstalledApp? app = Get(id);
        // Listing is just the presence of an empty marker file in the app's folder; a missing app
        // counts as unlisted.
        return app is not null && File.Exists(Path.Combine(app.Folder, "listed"));
    }

    /// <summary>Raised when an app is listed, unlisted, or updated, so the card can be republished.</summary>
    public event Action? ListingChanged;

    /// <summary>Takes an app on or off this node's peer card. The caller republishes it. False if there's no such app.</summary>
    public bool SetListed(PublicKey id, bool listed, string? appId = null)
    {
        ArgumentNullException.ThrowIfNull(id);
        InstalledApp? app = Get(id);
        if (app is null) return false;
        string marker = Path.Combine(app.Folder, "listed");
        try
        {
            if (listed)
            {
                // Listing writes the empty marker and, when a non-empty app id is given, saves it
                // beside the marker; unlisting deletes only the marker and leaves any saved app id
                // in place.
                File.WriteAllBytes(marker, []);
                if (appId is { Length: > 0 })
                    File.WriteAllText(Path.Combine(app.Folder, "appid"), appId);
            }
            else
            {
                File.Delete(marker);
            }
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LogUnloadable(Path.GetFileName(app.Folder), e.Message);
            return false;
        }
        // Raised only after the marker change succeeded; a failed write returns false without
        // notifying.
        ListingChanged?.Invoke();
        return true;
    }

    /// <summary>Whether an app may go online to its declared hosts. On by default; can be switched off without uninstalling.</summary>
    public bool NetworkAllowed(PublicKey id)
    {
        InstalledApp? app = Get(id);
        // Network use needs at least one declared host in the manifest and no network-off marker,
        // so with no marker it defaults to on.
        return app is not null && app.Manifest.NetworkHosts.Count > 0
            && !File.Exists(Path.Combine(app.Folder, "network-off"));
    }

    /// <summary>Switches an app's network access. False if there's no such app.</summary>
    public bool SetNetwork(PublicKey id, bool on)
    {
        ArgumentNullException.ThrowIfNull(id);
        InstalledApp? app = Get(id);
        if (app is null) return false;
        string marker = Path.Combine(app.Folder, "network-off");
        try
        {
            // Turning access on deletes the marker; File.Delete does not throw when the file is
            // absent, so this also works if it was never off.
            if (on) File.Delete(marker);
            else File.WriteAllBytes(marker, []);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LogUnloadable(Path.GetFileName(app.Folder), e.Message);
            return false;
        }
        return true;
    }

    /// <summary>The app id saved with the app, normalized, or null if this build wasn't given one.</summary>
    public string? AppIdOf(PublicKey id)
    {
        InstalledApp? app = Get(id);
        if (app is null || !File.Exists(Path.Combine(app.Folder, "appid"))) return null;
        try
        {
            string raw = File.ReadAllText(Path.Combine(app.Folder, "appid")).Trim();
            // The stored text is trimmed and normalized with Handle.TryNormalize; text that fails
            // normalization is treated as no app id at all.
            return Handle.TryNormalize(raw, out string normalized, out _) ? normalized : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            return null;
        }
    }

    /// <summary>The app id claim saved with the app, if any.</summary>
    public HandleClaim? AppIdClaimOf(PublicKey id)
    {
        InstalledApp? app = Get(id);
        if (app is null || !File.Exists(Path.Combine(app.Folder, AppIdClaimFile))) return null;
        try
        {
            HandleClaim claim = HandleClaim.Decode(File.ReadAllBytes(Path.Combine(app.Folder, AppIdClaimFile)), NameFamily.AppIds);
            // A claim is only returned when it names this very app key and its signature verifies,
            // so a claim copied from another app's folder yields null.
            return claim.Id.Key == id && claim.VerifySignature() ? claim : null;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException
            or CborContentException or InvalidOperationException or ArgumentException or OverflowException)
        {
            return null;
        }
    }

    /// <summary>Remembers the app id claim alongside the app.</summary>
    public void SaveAppIdClaim(PublicKey id, HandleClaim claim)
    {
        ArgumentNullException.ThrowIfNull(claim);
        InstalledApp? app = Get(id);
        // An unknown id is ignored without error, and IO exceptions from the write reach the
        // caller.
        if (app is not null) File.WriteAllBytes(Path.Combine(app.Folder, AppIdClaimFile), claim.Encode());
    }

    /// <summary>Forgets an app and deletes its folder. False if there's no such app.</summary>
    public bool Remove(PublicKey id)
    {
        ArgumentNullException.ThrowIfNull(id);
        InstalledApp app;
        lock (_lock)
        {
            // The record leaves the map first, so the app disappears from lookups even if deleting
            // its folder fails afterwards.
            if (!_apps.Remove(id, out app!)) return false;
        }
        string folder = FolderFor(id);
        // Deletion only goes ahead when the computed folder sits directly inside the full apps
        // path, compared ordinally, which keeps the recursive delete inside that directory.
        if (string.Equals(Path.GetDirectoryName(folder), Path.GetFullPath(AppsDirectory), StringComparison.Ordinal) && Directory.Exists(folder))
        {
            try { Directory.Delete(folder, recursive: true); }
            catch (Exception e) when (e is IOException or UnauthorizedAccessException) { LogUnloadable(Path.GetFileName(folder), e.Message); }
        }
        LogRemoved(id, app.Manifest.Name);
        return true;
    }

    /// <summary>Opens and verifies a package: its header, manifest and main script, or why it can't be used.</summary>
    private static (ContainerHeader? Header, AppManifest? Manifest, string? Script, string? Error) Check(byte[] package)
    {
        // The size cap is 16 MiB plus 64 KiB, 16,842,752 bytes, checked before any parsing.
        if (package.Length > 16 * 1024 * 1024 + 64 * 1024)
            return (null, null, null, "That package is too large.");
        OpenedContainer opened;
        try { opened = SignedContainer.Open(package); }
        catch (FormatException e) { return (null, null, null, e.Message); }
        // Each later step depends on the one before it, so the checks run in order and the first
        // failure is the result: container format, package kind, authorized signer, archive,
        // manifest, main script, then syntax.
        if (opened.Header.Kind != ContainerKind.AppPackage)
            return (opened.Header, null, null, "That's a signed file, not an app package.");
        if (!opened.SignerAuthorized)
            return (opened.Header, null, null, "The key that signed it isn't one of its author's devices.");
        IReadOnlyList<PackageEntry> entries;
        try { entries = PackageArchive.Read(opened.Content); }
        catch (FormatException e) { return (opened.Header, null, null, e.Message); }
        // Paths must match exactly, so "Manifest.json" or "./manifest.json" would not be found.
        PackageEntry? manifestEntry = entries.FirstOrDefault(f => f.Path == "manifest.json");
        if (manifestEntry is null) return (opened.Header, null, null, "The package has no manifest.json.");
        AppManifest manifest;
        try { manifest = AppManifest.Parse(Encoding.UTF8.GetString(manifestEntry.Data)); }
        catch (FormatException e) { return (opened.Header, null, null, e.Message); }
        PackageEntry? mainEntry = entries.FirstOrDefault(f => f.Path == manifest.Main);
        // A missing main file and an oversized one both give the same message, and the manifest is
        // still returned so a preview can show it.
        if (mainEntry is null || mainEntry.Data.Length > NodeAppRuntime.MaxScriptBytes)
            return (opened.Header, manifest, null, $"The package needs {manifest.Main}, at most {512} KB.");
        string script = Encoding.UTF8.GetString(mainEntry.Data);
        // The script is only syntax-checked here, not run; a null result means it parsed.
        string? syntaxError = NodeAppRuntime.CheckSyntax(script);
        return syntaxError is null
            ? (opened.Header, manifest, script, null)
            : (opened.Header, manifest, null, manifest.Main + " doesn't parse: " + syntaxError);
    }

    private string FolderFor(PublicKey id)
        => Path.GetFullPath(Path.Combine(AppsDirectory, Convert.ToHexString(id.Bytes)[..32].ToLowerInvariant()));

    private static byte[] WriteKeys(SigningKeyPair signing, EncryptionKeyPair encryption)
    {
        // Canonical mode together with the fixed three-item layout gives one byte encoding for a
        // given key pair, which ReadKeys reads back in the same mode.
        CborWriter writer = new(CborConformanceMode.Canonical);
        writer.WriteStartArray(3);
        // The text tag comes first, so ReadKeys can reject any file that isn't this key format
        // before importing key bytes.
        writer.WriteTextString("jaw/nodeapp-key/v1");
        writer.WriteByteString(signing.ExportPrivateKey());
        writer.WriteByteString(encryption.ExportPrivateKey());
        writer.WriteEndArray();
        return writer.Encode();
    }

    private static AppKeys ReadKeys(byte[] data)
    {
        try
        {
            // Canonical mode makes the reader reject encodings that WriteKeys would never produce.
            CborReader reader = new(data, CborConformanceMode.Canonical);
            reader.ReadStartArray();
            if (reader.ReadTextString() != "jaw/nodeapp-key/v1") throw new FormatException("Unknown app key file.");
            SigningKeyPair signing = SigningKeyPair.Import(reader.ReadByteString());
            EncryptionKeyPair encryption = EncryptionKeyPair.Import(reader.ReadByteString());
            // Reading the end of the array makes a file with extra items fail instead of being
            // half read.
            reader.ReadEndArray();
            return new AppKeys(signing, encryption);
        }
        catch (Exception e) when (e is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            throw new FormatException("The app key file is damaged.", e);
        }
    }

    /// <summary>
    /// Wraps both imported pairs so a single using in Load disposes them together.
    /// </summary>
    private sealed record AppKeys(SigningKeyPair Signing, EncryptionKeyPair Encryption) : IDisposable
    {
        public void Dispose()
        {
            Signing.Dispose();
            Encryption.Dispose();
        }
    }

    /// <summary>
    /// These partial methods are filled in by the logging source generator from the attribute's
    /// level and message template.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Loaded {Count} NodeApps")]
    private partial void LogLoaded(int count);

    [LoggerMessage(Level = LogLevel.Information, Message = "Installed NodeApp {App} \"{Name}\" {Version} by {Author}")]
    private partial void LogInstalled(PublicKey app, string name, string version, UserId author);

    [LoggerMessage(Level = LogLevel.Information, Message = "Updated NodeApp {App} \"{Name}\" from {From} to {To}")]
    private partial void LogUpdated(PublicKey app, string name, string from, string to);

    /// <summary>Replaces an installed app's package with a newer one from the same account — its app keys, its files and its saved state stay where they are. An error if there's no such app.</summary>
    public (InstalledApp? App, string? Error) Update(PublicKey id, byte[] package)
    {
        ArgumentNullException.ThrowIfNull(id);
        ArgumentNullException.ThrowIfNull(package);
        InstalledApp? current = Get(id);
        if (current is null) return (null, "There's no such app.");
        (ContainerHeader? header, AppManifest? manifest, string? script, string? error) = Check(package);
        // Any failed check stops the update before the disk is touched, leaving the installed
        // package and record as they were.
        if (error is not null || header is null || manifest is null || script is null) return (null, error);
        // The new package's account must equal the installed one; a different account is refused,
        // and the message gives both accounts' key fingerprints.
        if (header.Account != current.Header.Account)
            return (null, $"Only the app's author (account {current.Header.Account.Key.Fingerprint()}) can update it; this package is signed by account {header.Account.Key.Fingerprint()}.");
        string packageFile = Path.Combine(current.Folder, "package.JawApp");
        string staged = packageFile + ".next";
        try
        {
            // Stage the new package and swap it in, so a crash mid-write can't leave a half-written one where the running node expects a whole one.
            File.WriteAllBytes(staged, package);
            // The move with overwrite replaces the old file in one step, so the folder holds
            // either the old package or the new one, not a mix.
            File.Move(staged, packageFile, overwrite: true);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException)
        {
            LogUnloadable(Path.GetFileName(current.Folder), e.Message);
            // After a failed write or move, the leftover staged file is removed as far as
            // possible, leaving only the old package.
            TryDelete(staged);
            return (null, "The update couldn't be saved on this node.");
        }
        // The with expression keeps the Id, folder and install time, so the app's keys, data and
        // sessions carry over while header, manifest and script are replaced.
        InstalledApp updated = current with { Header = header, Manifest = manifest, Script = script };
        lock (_lock)
        {
            _apps[id] = updated;
        }
        LogUpdated(id, manifest.Name, current.Header.Version, header.Version);
        // Raised even when the app isn't listed, since the new version or manifest may change what
        // a listing shows.
        ListingChanged?.Invoke();
        return (updated, null);
    }

    /// <summary>Deletes a file, ignoring it being absent or in use. A temp file left behind is harmless.</summary>
    private static void TryDelete(string path)
    {
        // Errors from deleting are swallowed, so this can run inside the failure path of Update
        // without throwing again.
        try { File.Delete(path); }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException) { }
    }

    [LoggerMessage(Level = LogLevel.Information, Message = "Removed NodeApp {App} \"{Name}\"")]
    private partial void LogRemoved(PublicKey app, string name);

    /// <summary>
    /// A shared warning for every folder that can't be read, written or deleted, logging the folder
    /// name and the exception message.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Warning, Message = "NodeApp folder {Folder} can't be used: {Problem}")]
    private partial void LogUnloadable(string folder, string problem);
}
