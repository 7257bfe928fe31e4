using System.Security.Cryptography;
using System.Text;

using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Client.UI.Identity;

/// <summary>
/// Orchestrates the user's device identity over its <see cref="IKeyStore"/>: create it, unlock it,
/// lock it (the key stays on disk, sealed), forget it, or restore it from a 24-word
/// recovery phrase.
/// </summary>
/// <remarks>
/// <para>
/// "Unlock" is the act of unsealing the identity — opening the vault with the passphrase so the
/// app can use the identity. Setting the user up with their identity goes by several names:
/// </para>
/// <list type="bullet">
///   <item>Create (first start): make a fresh identity and seal it under a passphrase;</item>
///   <item>Restore: rebuild the identity from its recovery phrase and seal it under a passphrase;</item>
///   <item>Link: install an identity handed over from another of the user's devices, sealed under a passphrase.</item>
/// </list>
/// </remarks>
public sealed class IdentityService : IDisposable
{
    private readonly IKeyStore _store;
    private readonly VaultParameters _vaultParameters;
    private readonly PanicPassphrase? _panic;
    /// <summary>
    /// Owned by this service: replaced devices are disposed in SetUnlocked, and Lock, ForgetAsync,
    /// WipeAsync and Dispose dispose it too.
    /// </summary>
    private LocalDevice?_device;

    /// <summary>
    /// The shortest passphrase accepted, in characters.
    /// </summary>
    public const int MinPassphraseLength = 10;

    /// <summary>
    /// <paramref name="panic"/> is optional, and only makes sense for a hosting that can wipe a device of its Jaw data (<see cref="PanicPassphrase"/>).
    /// </summary>
    public IdentityService(IKeyStore store, VaultParameters vaultParameters, PanicPassphrase? panic = null) {
        _store = store;
        _vaultParameters = vaultParameters;
        _panic = panic;
    }

    /// <summary>Raised whenever <see cref="State"/> or <see cref="Device"/> changes.</summary>
    public event Action? Changed;

    public IdentityState State { get; private set; }

    public LocalDevice?Device => _device;

    public SigningKeyPair?Identity => _device?.IdentityKey;

    public UserId?UserId => _device?.UserId;

    /// <summary>
    /// Whether the host agreed to keep this device's sealed identity in persistent storage, as answered
    /// the last time the identity was sealed and saved.
    /// </summary>
    /// <remarks>
    /// <c>null</c> until the identity has been saved on this device during this session.
    /// </remarks>
    public bool?StorageIsPersistent { get; private set; }

    /// <summary>
    /// Looks at this device's store: Locked when it holds an identity to unlock, None on a first run.
    /// Does nothing once the state is known.
    /// </summary>
    public async Task InitializeAsync() {
        // Runs only from Unknown; once another method has set the state, this never overwrites it.
        if (State != IdentityState.Unknown) {
            return;
        }

        byte[]?sealed_ = await _store.LoadAsync();
        // Any stored bytes count as Locked, whether or not they will open.
        State = sealed_ is null ? IdentityState.None : IdentityState.Locked;
        Changed?.Invoke();
    }

    /// <summary>
    /// Makes an identity and seals it under the user's passphrase (<see cref="MinPassphraseLength"/> is the bar).
    /// Returns the 24-word phrase that also restores it: the caller displays it once and never again (we keep
    /// no copy).
    /// </summary>
    public async Task<IReadOnlyList<string>>CreateAsync(string passphrase, string displayName = "") {
        RequireStrongEnough(passphrase);
        RequireValidName(displayName);

        LocalDevice device = LocalDevice.CreateFor(SigningKeyPair.Generate(), displayName);
        try {
            await SealAndSaveAsync(device, passphrase);
            // Cleared only after the new identity is saved, so a failed save leaves the existing
            // panic passphrase in place.
            await ClearPanicPassphraseAsync();

            // The identity's own key bytes, not the bundle sealed above.
            byte[] privateKey = device.Identity.ExportPrivateKey();
            try {
                IReadOnlyList<string>words = RecoveryPhrase.Encode(privateKey);
                // Set inside the try so that, if encoding throws, the device is disposed and the
                // state stays as it was.
                SetUnlocked(device);
                return words;
            } finally {
                CryptographicOperations.ZeroMemory(privateKey);
            }
        } catch {
            device.Dispose();
            throw;
        }
    }

    /// <summary>
    /// Unlocks the identity with the user's passphrase.
    /// On a device that doesn't have an identity, or with a wrong passphrase, this says so (<see cref="UnlockResult.WrongPassphrase"/>);
    /// the panic passphrase wipes the device instead (<see cref="UnlockResult.Wiped"/>).
    /// </summary>
    public async Task<UnlockResult> UnlockAsync(string passphrase) {
        ArgumentNullException.ThrowIfNull(passphrase);

        byte[]?sealed_ = await _store.LoadAsync();
        if (sealed_ is null) {
            // With nothing stored, the caller gets the same answer as for a wrong passphrase, and
            // the panic passphrase is not checked at all.
            return UnlockResult.WrongPassphrase;
        }

        // One async hop on the way in — enough for the page to paint the unlock overlay's
        // busy state before the (synchronous) password hashing starts.
        await LetUiRender();

        byte[]?body = null;
        // The panic passphrase is only tried after the account passphrase fails to open the vault,
        // so the account passphrase always wins; SetPanicPassphraseAsync refuses a panic
        // passphrase equal to it for this reason.
        if (!KeyVault.TryOpen(sealed_, passphrase, out body)) {
            // Not our passphrase. Is it the other one?
            return await IsPanicPassphraseAsync(passphrase) ? await WipeAsync() : UnlockResult.WrongPassphrase;
        }

        try {
            LocalDevice device;
            bool rewrapped;
            try {
                device = LocalDevice.ImportSecrets(body, out rewrapped);
            } catch (FormatException) {
                return UnlockResult.WrongPassphrase;   // not one of ours
            }

            // ImportSecrets reported that it rewrote the bundle, so it is sealed again under the
            // same passphrase to replace the stored copy.
            if (rewrapped)
                {
                await SealAndSaveAsync(device, passphrase);
            }

            SetUnlocked(device);
            return UnlockResult.Unlocked;
        } finally {
            // Reached only when TryOpen succeeded, so body is set; it is also zeroed when
            // ImportSecrets throws FormatException.
            CryptographicOperations.ZeroMemory(body);
        }
    }

    /// <summary>Whether this hosting will let a panic passphrase be set at all.</summary>
    public bool PanicPassphraseSupported => _panic is not null;

    /// <summary>
    /// Short-circuits to false when the hosting has no panic support, without touching storage.
    /// </summary>
    public async Task<bool>HasPanicPassphraseAsync() => _panic is not null && await _panic.IsSetAsync();

    /// <summary>
    /// Sets the panic passphrase, or changes it.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The current passphrase is required and checked, so that holding the unlocked app isn't enough to set one.
    /// </para>
    /// <para>
    /// Returns false if the current passphrase is wrong. Throws if the hosting can't wipe a device of its Jaw data,
    /// or if the panic passphrase is the same as the current one.
    /// </para>
    /// </remarks>
    public async Task<bool> SetPanicPassphraseAsync(string currentPassphrase, string panicPassphrase) {
        ArgumentNullException.ThrowIfNull(currentPassphrase);
        RequireStrongEnough(panicPassphrase);

        if (_panic is null) {
            throw new InvalidOperationException("This app can't wipe its data, so a panic passphrase can't be set here.");
        }

        // Both sides are normalised, so a panic passphrase that differs from the current one only
        // in Unicode composition is still rejected.
        if (String.Equals(Normalise(currentPassphrase), Normalise(panicPassphrase), StringComparison.Ordinal)) {
            throw new ArgumentException("The panic passphrase must be different from your passphrase.", nameof(panicPassphrase));
        }

        // Also false when no identity is stored, since there is then nothing for the current
        // passphrase to open.
        if (!await IsAccountPassphraseAsync(currentPassphrase)) {
            return false;
        }

        // Yield before SetAsync, which is given the vault parameters and so presumably derives a
        // key the same way sealing does.
        await LetUiRender();
        await _panic.SetAsync(panicPassphrase, _vaultParameters);
        return true;
    }

    public async Task<bool> RemovePanicPassphraseAsync(string currentPassphrase) {
        ArgumentNullException.ThrowIfNull(currentPassphrase);
        // Unsupported hosting and a wrong passphrase both return false, so the caller cannot tell
        // them apart.
        if (_panic is null || !await IsAccountPassphraseAsync(currentPassphrase))
        {
            return false;
        }

        await _panic.RemoveAsync();
        return true;
    }

    /// <summary>
    /// Installs an identity handed over from another device (sent as a bundle — <see cref="LocalDevice.ExportSecrets"/>),
    /// sealed under <paramref name="passphrase"/>, and unlocks it.
    /// </summary>
    /// <remarks>
    /// Any panic passphrase this device had is removed: it was arranged for the identity being replaced.
    /// </remarks>
    public async Task LinkAsync(LocalDevice device, string passphrase) {
        ArgumentNullException.ThrowIfNull(device);
        RequireStrongEnough(passphrase);

        await SealAndSaveAsync(device, passphrase);
        await ClearPanicPassphraseAsync();
        SetUnlocked(device);
    }

    /// <summary>
    /// Restores an identity from its 24-word recovery phrase, seals it under <paramref name="passphrase"/> and unlocks it:
    /// the way back when you have none of your linked devices to hand, and the only one when all of them are gone.
    /// </summary>
    /// <remarks>
    /// <para>
    /// The identity, and only the identity, comes back: this device's name is taken from <paramref name="displayName"/>.
    /// </para>
    /// <para>
    /// Returns false for a phrase that isn't one of ours (misspelled, wrong count, or simply made up).
    /// </para>
    /// </remarks>
    public async Task<bool> RestoreAsync(string phrase, string passphrase, string displayName = "")
    {
        ArgumentNullException.ThrowIfNull(phrase);
        RequireStrongEnough(passphrase);
        RequireValidName(displayName);

        if (!RecoveryPhrase.TryDecode(phrase, out byte[] privateKey))
        {
            return false;
        }

        try
        {
            // A phrase that decodes to anything but 32 bytes is reported the same way as an
            // undecodable one; the finally still zeroes the bytes.
            if (privateKey.Length != 32)
            {
                return false;
            }

            var device = LocalDevice.CreateFor(SigningKeyPair.Import(privateKey), displayName);
            try
            {
                await SealAndSaveAsync(device, passphrase);
                await ClearPanicPassphraseAsync();
            }
            catch
            {
                device.Dispose();
                throw;
            }

            // Outside the inner try because the device only needs disposing if it never became the
            // current one.
            SetUnlocked(device);
            return true;
        }
        finally
        {
            CryptographicOperations.ZeroMemory(privateKey);
        }
    }

    /// <summary>
    /// Renames this device; ignored when locked.
    /// </summary>
    public void Rename(string displayName)
    {
        if (_device is null)
        {
            return;
        }

        _device.Rename(displayName);
        Changed?.Invoke();
    }

    /// <summary>Drops the in-memory state: back to the kept-sealed state (Locked) — <see cref="ForgetAsync"/> throws the vault away too.</summary>
    public void Lock()
    {
        _device?.Dispose();
        _device = null;
        // Only Unlocked falls back to Locked; None and Unknown are kept, since there is then
        // nothing sealed to return to.
        if (State == IdentityState.Unlocked)
        {
            State = IdentityState.Locked;
        }

        Changed?.Invoke();
    }

    /// <summary>
    /// Deletes the identity from this device — it can no longer be unlocked here, and the user starts over.
    /// Any panic passphrase is removed too.
    /// </summary>
    public async Task ForgetAsync()
    {
        // The store is deleted first; if that throws, the panic passphrase, device and state are
        // left untouched.
        await _store.DeleteAsync();
        await ClearPanicPassphraseAsync();
        _device?.Dispose();
        _device = null;
        State = IdentityState.None;
        Changed?.Invoke();
    }

    /// <inheritdoc/>
    public void Dispose() => _device?.Dispose();

    /// <summary>Whether <paramref name="passphrase"/> opens the stored identity.</summary>
    private async Task<bool> IsAccountPassphraseAsync(string passphrase)
    {
        byte[]?sealed_ = await _store.LoadAsync();
        if (sealed_ is null)
        {
            return false;
        }

        await LetUiRender();
        if (!KeyVault.TryOpen(sealed_, passphrase, out byte[]? body))
        {
            return false;
        }

        CryptographicOperations.ZeroMemory(body);
        return true;
    }

    private async Task<bool> IsPanicPassphraseAsync(string passphrase)
    {
        if (_panic is null)
        {
            return false;
        }

        await LetUiRender();   // same rationale as in UnlockAsync

        return await _panic.MatchesAsync(passphrase);
    }

    /// <summary>
    /// Carries out a panic passphrase having been entered.
    /// </summary>
    private async Task<UnlockResult> WipeAsync()
    {
        // The null-forgiving operator holds because this is reached only after
        // IsPanicPassphraseAsync returned true, which needs _panic.
        try
        {
            await _panic!.WipeDeviceAsync();
        }
        finally
        {
            await _store.DeleteAsync();   // In case this isn't on the platform's list of things to wipe
            _device?.Dispose();
            _device = null;
            State = IdentityState.None;
            Changed?.Invoke();
        }

        return UnlockResult.Wiped;
    }

    private async Task ClearPanicPassphraseAsync()
    {
        if (_panic is not null)
        {
            await _panic.RemoveAsync();
        }
    }

    /// <summary>
    /// Unicode normalization, so that two passphrases that look the same aren't taken for different ones.
    /// </summary>
    private static string Normalise(string passphrase) => passphrase.Normalize(NormalizationForm.FormC);

    private static void RequireStrongEnough(string passphrase)
    {
        ArgumentNullException.ThrowIfNull(passphrase);
        // Length counts UTF-16 code units, so a character outside the Basic Multilingual Plane,
        // such as most emoji, counts as 2 toward the 10.
        if (passphrase.Length < MinPassphraseLength)
        {
            throw new ArgumentException($"Use a passphrase of at least {MinPassphraseLength} characters.", nameof(passphrase));
        }
    }

    private static void RequireValidName(string displayName)
    {
        ArgumentNullException.ThrowIfNull(displayName);
        // Also measured in UTF-16 code units: 64 means 64 chars, not 64 visible characters.
        if (displayName.Length > 64)
        {
            throw new ArgumentException($"Display names are at most {64} characters.", nameof(displayName));
        }
    }

    /// <summary>
    /// Seals <paramref name="device"/>'s secrets under <paramref name="passphrase"/> and saves them over whatever is there now.
    /// </summary>
    private async Task SealAndSaveAsync(LocalDevice device, string passphrase)
    {
        await LetUiRender();

        byte[] secrets = device.ExportSecrets();
        byte[] sealed_;
        try
        {
            sealed_ = KeyVault.Seal(secrets, passphrase, _vaultParameters);
            await _store.SaveAsync(sealed_);
        }
        finally
        {
            CryptographicOperations.ZeroMemory(secrets);
        }

        // Asked after the save succeeded; if sealing or saving throws, StorageIsPersistent keeps
        // its previous value.
        bool persistent = await _store.RequestPersistenceAsync();

        StorageIsPersistent = persistent;
    }

    /// <summary>Takes ownership of <paramref name="device"/> and makes it the current state.</summary>
    private void SetUnlocked(LocalDevice device)
    {
        // Guards the case where the device passed in is already current, so it is not disposed and
        // then kept.
        if (!ReferenceEquals(_device, device))
        {
            _device?.Dispose();
        }

        _device = device;
        State = IdentityState.Unlocked;
        Changed?.Invoke();
    }

    /// <summary>
    /// One event-loop turn, so that a render of the page has a chance to happen before the time we are spending here (which is typically key derivation).
    /// </summary>
    private static Task LetUiRender() => Task.Delay(1);
}
