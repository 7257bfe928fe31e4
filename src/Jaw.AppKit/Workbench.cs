using System.Security.Cryptography;
using Jaw.Core.NodeApps;
using Jaw.NodeApps;

namespace Jaw.AppKit;

/// <summary>Where a Jaw app is built and run on your own machine: the same <see cref="NodeAppRuntime"/> and sandbox a node
/// uses, with sessions standing in for the people one app is shared between. Nothing here talks to a node.</summary>
public sealed class Workbench : IDisposable
{
    /// <summary>The people the studio lets you act as.</summary>
    public static readonly IReadOnlyList<string> People = ["Alice", "Bob", "Carol"];

    private readonly NodeAppRuntime _runtime = new();
    /// <summary>
    /// Keyed by session id plus mode; the screen is the last one rendered and is what an action is
    /// checked against.
    /// </summary>
    private readonly Dictionary<string, (string State, Screen Screen)> _sessions = new(StringComparer.Ordinal);
    /// <summary>
    /// Serializes runs, so two people acting in a shared room never run the script on the same
    /// state at once.
    /// </summary>
    private readonly SemaphoreSlim _one = new(1, 1);
    private readonly string _storageFolder;
    private (string Hosts, AppNetwork Network)? _network;
    private readonly Func<IReadOnlyList<string>, AppNetwork> _makeNetwork;

    /// <summary>Loads the app in <paramref name="folder"/>; storage defaults to <c>.jaw-app/data</c> inside it.
    /// <paramref name="makeNetwork"/> replaces the standard <see cref="AppNetwork"/>.</summary>
    public Workbench(string folder, string storageFolder = null, Func<IReadOnlyList<string>, AppNetwork> makeNetwork = null)
    {
        // Called with the manifest's host list whenever that list changes.
        _makeNetwork = makeNetwork ?? (hosts => new AppNetwork(hosts));
        App = AppFolder.Load(folder);
        _storageFolder = storageFolder;
    }

    /// <summary>The folder as currently loaded — reloaded when its files change.</summary>
    public AppFolder App { get; private set; }

    /// <summary>Where this app's storage is kept.</summary>
    public string StorageFolder => _storageFolder ?? Path.Combine(App.Path, ".jaw-app", "data");

    /// <summary>Reloads the folder, e.g. after the app files change. Sessions keep their state but forget their last screen.</summary>
    public void Reload()
    {
        App = AppFolder.Load(App.Path);
        lock (_sessions)
        {
            foreach (var session in _sessions.Keys.ToList())
            {
                // Null screen forces an Open before the next action, since actions from a screen
                // of the old script are refused.
                _sessions[session] = (_sessions[session].State, null);
            }
        }
    }

    /// <summary>Forgets every session's state and the app's storage.</summary>
    public void Reset()
    {
        lock (_sessions)
        {
            _sessions.Clear();
        }

        if (Directory.Exists(StorageFolder))
        {
            // Deleted recursively; the next run starts with empty storage.
            Directory.Delete(StorageFolder, true);
        }
    }

    /// <summary>
    /// Individual mode gives each person their own id; every room mode shares one id for all
    /// people.
    /// </summary>
    public static string SessionId(string person, SessionMode mode)
        => Fingerprint(mode == SessionMode.Individual ? "person:" + person : "room");

    /// <summary>The pseudonym a person has in room-pseudonyms mode; null in the other modes.</summary>
    public static string MemberId(string person, SessionMode mode)
        => mode == SessionMode.RoomPseudonyms ? Fingerprint("pseudonym:" + person) : null;

    /// <summary>Asks a session's screen, refusing modes the manifest doesn't offer.</summary>
    public Task<(Screen Screen, string Error)> OpenAsync(string person, SessionMode mode, CancellationToken cancellationToken = default)
        => RunAsync(person, mode, null, cancellationToken);

    /// <summary>Delivers one action to a session's last screen, then re-renders, refusing the action if the
    /// last screen has moved on (someone else in the shared session may have acted first).</summary>
    public Task<(Screen Screen, string Error)> ActAsync(string person, SessionMode mode, ScreenAction action, CancellationToken cancellationToken = default)
    {
        ArgumentNullException.ThrowIfNull(action);
        return RunAsync(person, mode, action, cancellationToken);
    }

    private async Task<(Screen Screen, string Error)> RunAsync(string person, SessionMode mode, ScreenAction action, CancellationToken cancellationToken)
    {
        if (App.Manifest is not { } manifest || App.Script is not { } script)
        {
            return (null, string.Join(" ", App.Problems));
        }

        if (!manifest.Modes.Contains(mode))
        {
            return (null, "The manifest doesn't offer this mode (\"modes\": " + string.Join(", ", manifest.Modes) + ").");
        }

        var session = SessionId(person, mode) + ":" + mode;
        // Waiting happens outside the lock on _sessions, which only guards the dictionary itself.
        await _one.WaitAsync(cancellationToken);
        try
        {
            (string State, Screen Screen) known;
            lock (_sessions)
            {
                // A session never seen starts from state "{}" with no screen.
                known = _sessions.TryGetValue(session, out var found) ? found : ("{}", null);
            }

            var (state, screen) = known;
            // An action needs a prior screen it still matches; otherwise another person may have
            // moved the shared session on.
            if (action is not null && (screen is null || !action.CheckAgainst(screen)))
            {
                return (null, "The app's screen has changed; open it again.");
            }

            var storage = new FileAppStorage(StorageFolder, manifest.StorageBytes);
            var run = await _runtime.RunAsync(manifest, script, SessionId(person, mode), mode, state, action, storage, cancellationToken,
                memberId: MemberId(person, mode), network: NetworkFor(manifest));
            // On failure nothing is saved: neither storage nor session state changes.
            if (run.Screen is null)
            {
                return (null, run.Error ?? "The app failed.");
            }

            // Storage is written before the new state is recorded.
            storage.SaveIfChanged();
            lock (_sessions)
            {
                _sessions[session] = (run.State, run.Screen);
            }

            return (run.Screen, null);
        }
        finally
        {
            _one.Release();
        }
    }

    /// <summary>One network client for the manifest's hosts, reused while the hosts haven't changed.</summary>
    private AppNetwork NetworkFor(AppManifest manifest)
    {
        if (manifest.NetworkHosts.Count == 0)
        {
            return null;
        }

        var hosts = string.Join(",", manifest.NetworkHosts);
        // Hosts are compared as a comma-joined string, so a reordered list also replaces the
        // client.
        if (_network is not { } cached || cached.Hosts != hosts)
        {
            _network?.Network.Dispose();
            _network = (hosts, _makeNetwork(manifest.NetworkHosts));
        }

        return _network.Value.Network;
    }

    private static string Fingerprint(string text)
    {
        var hash = SHA256.HashData(System.Text.Encoding.UTF8.GetBytes("jaw-app/" + text));
        // Takes the first 5 bytes (40 bits) of the hash, which Base32 encodes as 8 characters.
        return Jaw.Core.Encoding.Base32.Encode(hash.AsSpan(0, 5));
    }

    /// <summary>Releases the script runtime and any network client.</summary>
    public void Dispose()
    {
        _runtime.Dispose();
        _one.Dispose();
        _network?.Network.Dispose();
    }
}
