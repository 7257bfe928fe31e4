using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Updates;

namespace Jaw.Client.UI.Updates;

/// <summary>Offers verified releases from the node. The device remembers the highest release it has verified,
/// so a replay of an older release has nothing that outranks it.</summary>
public sealed class UpdateService : IDisposable
{
    /// <summary>How long an offer is trusted without asking again.</summary>
    public static readonly TimeSpan CheckInterval = TimeSpan.FromHours(6);

    /// <summary>The smallest gap between asks triggered by reconnecting.</summary>
    public static readonly TimeSpan ReconnectGap = TimeSpan.FromMinutes(1);

    /// <summary>
    /// The highest verified release is stored under this key as 8 big-endian bytes; any other
    /// length is ignored on load and counts as zero.
    /// </summary>
    private const string HighestKey = "updates:highest-verified";

    private readonly NodeConnection _connection;
    private readonly ILocalStore _store;
    private readonly IAppUpdater? _updater;
    private readonly TimeProvider _time;
    private readonly IReadOnlyList<PublicKey> _roots;
    private readonly ITimer _timer;

    private ulong _highest;
    private bool _loaded;
    private int _checking;
    private DateTimeOffset _lastCheck = DateTimeOffset.MinValue;

    public UpdateService(NodeConnection connection, ILocalStore store, IAppUpdater? updater = null,
                         TimeProvider? time = null, IReadOnlyList<PublicKey>? roots = null)
    {
        _connection = connection; _store = store; _updater = updater;
        _time = time ?? TimeProvider.System; _roots = roots ?? ReleaseRoot.Keys;
        _connection.Changed += OnConnectionChanged;
        _timer = _time.CreateTimer(_ => _ = CheckAsync(), null, CheckInterval, CheckInterval);
    }

    public event Action? Changed;

    /// <summary>The release this build is.</summary>
    public ulong Running { get; init; } = ReleaseNumbers.Current;

    /// <summary>Whether anyone can install verified releases at all: a trust root and an updater to hand them to.</summary>
    public bool CanUpdate => _updater is not null && _roots.Count > 0;

    /// <summary>The release on offer, already verified against the root this build trusts.</summary>
    public ReleaseBundle? Available { get; private set; }

    /// <summary>Whether the release on offer puts its minimum safe release above this build.</summary>
    public bool RunningIsUnsafe => Available is { } b && b.Manifest.MinimumSafeRelease > Running;

    /// <summary>Whether an install is under way.</summary>
    public bool Busy { get; private set; }

    public double Progress { get; private set; }
    public string? Problem { get; private set; }

    /// <summary>Checks for a release, trusting the last answer for <paramref name="within"/> unless <paramref name="force"/>.</summary>
    public async Task CheckAsync(bool force = false, TimeSpan? within = null)
    {
        // Only one check runs at a time: a timer tick or reconnect that lands during a check
        // returns at once instead of waiting.
        if (!CanUpdate || _connection.State != ConnectionState.Registered || Interlocked.Exchange(ref _checking, 1) == 1) return;
        try
        {
            var now = _time.GetUtcNow();
            // The interval is stamped before the node answers, so a failed or rejected offer still
            // waits the full interval before the next unforced ask.
            if (!force && now - _lastCheck < (within ?? CheckInterval)) return;
            _lastCheck = now;

            await LoadHighestAsync();
            var offer = await _connection.GetUpdateAsync(_updater!.Product, Running);
            // An offer below the remembered highest is dropped before verification, so a replayed
            // older release can't replace a newer one, even if it is still validly signed.
            if (offer is null || offer.Manifest.Release < _highest) return;
            if (ReleaseVerifier.Check(offer, _roots, now, _updater.Product, Running, null) != ReleaseCheck.Ok) return;

            // Only a strictly higher release is saved; an equal one is re-offered without
            // rewriting the store.
            if (offer.Manifest.Release > _highest)
            {
                _highest = offer.Manifest.Release;
                var bytes = new byte[8];
                System.Buffers.Binary.BinaryPrimitives.WriteUInt64BigEndian(bytes, _highest);
                await _store.SaveAsync(HighestKey, bytes);
            }
            // Listeners hear only when the offered release number changes, and a new offer clears
            // any problem left by an earlier install.
            if (Available?.Manifest.Release != offer.Manifest.Release) { Available = offer; Problem = null; Changed?.Invoke(); }
        }
        finally { Volatile.Write(ref _checking, 0); }
    }

    /// <summary>Downloads and installs the release on offer; false with <see cref="Problem"/> set otherwise.</summary>
    public async Task<bool> InstallAsync()
    {
        // The offer is captured once, so a check that replaces Available mid-install doesn't
        // switch the bundle being installed.
        var bundle = Available;
        if (bundle is null || _updater is null || Busy) return false;
        Busy = true; Problem = null; Progress = 0; Changed?.Invoke();
        try
        {
            try
            {
                var failure = await ReleaseDownload.DownloadAsync(_connection, bundle,
                    file => _updater.CreateDownload(bundle, file),
                    p => { Progress = p; Changed?.Invoke(); });
                // A null result from the updater counts as success; any string it returns becomes
                // the problem.
                return failure is null ? await _updater.InstallAsync(bundle) is not { } install || Fail(install)
                                       : Fail(failure + " Nothing was installed.");
            }
            catch (IOException) { return Fail("Couldn't save the download."); }
        }
        finally { Busy = false; Changed?.Invoke(); }
    }

    public void Dispose() { _connection.Changed -= OnConnectionChanged; _timer.Dispose(); }

    private bool Fail(string problem) { Problem = problem; return false; }

    private async Task LoadHighestAsync()
    {
        // The stored value is read once per service; after that the field is the only copy that is
        // updated.
        if (_loaded) return;
        var bytes = await _store.LoadAsync(HighestKey);
        if (bytes is { Length: 8 }) _highest = System.Buffers.Binary.BinaryPrimitives.ReadUInt64BigEndian(bytes);
        // Only a load that got through counts, so a failed one is tried again on the next check.
        _loaded = true;
    }

    private void OnConnectionChanged()
    {
        // Reconnect checks use the shorter gap, so repeated reconnects ask at most once a minute
        // instead of waiting six hours.
        if (_connection.State == ConnectionState.Registered) _ = CheckAsync(force: false, within: ReconnectGap);
    }
}
