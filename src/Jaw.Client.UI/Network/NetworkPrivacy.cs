using System.IO;
using System.Text;
using Jaw.Client.UI.Messaging;
using Jaw.Core.Protocol;

namespace Jaw.Client.UI.Network;

/// <summary>Thrown when Tor is live but Jaw couldn't reach a host through it —
/// distinct from an ordinary connection failure, and never met with a quiet
/// direct connection.</summary>
public sealed class TorRequiredException(string message, Exception? inner = null)
    : IOException(message, inner);

/// <summary>
/// What may go over a connection: Tor (every connection, including to
/// clearnet hosts, when the setting says so, and always to an onion address),
/// or direct otherwise. Also keeps track of the node Jaw is connected to.
/// </summary>
public sealed class NetworkPrivacy
{
    /// <summary>
    /// The stored value is the ASCII byte "1" or "0".
    /// </summary>
    internal const string SettingKey = "network/always-tor";

    private readonly ILocalStore _store;
    private readonly ITorTransport? _tor;
    private readonly Lock _lock = new();
    private Task? _load;

    /// <param name="tor">the shared Tor client, or <see langword="null"/> where
    /// the build has none — the setting then reads as off.</param>
    public NetworkPrivacy(ILocalStore store, ITorTransport? tor = null)
    {
        _store = store;
        _tor = tor;
    }

    /// <summary>Whether this build can route anything through Tor at all.</summary>
    public bool TorAvailable => _tor is not null;

    /// <summary>Whether every connection — including ones to clearnet hosts —
    /// goes through Tor. Loads lazily; the answer is the persisted setting.</summary>
    public bool AlwaysTor { get; private set; }

    /// <summary>The node Jaw is connected to right now — <see langword="null"/>
    /// until it first connects — and whether that connection is a forwarded
    /// one, carried by a relay because this client could not make the
    /// connection itself.</summary>
    public Uri? Node { get; private set; }

    /// <inheritdoc cref="Node"/>
    public bool Forwarded { get; private set; }

    /// <summary>Whether connections go through Tor: always, or the current
    /// node is an onion address reached directly.</summary>
    public bool OnTor => TorAvailable && AlwaysTor
        || Node is not null && OnionAddress.IsOnion(Node) && !Forwarded;

    /// <summary>The route Jaw is using changed — connected, rerouted, or back.</summary>
    public event Action? Changed;

    /// <summary>Whether a connection to <paramref name="target"/> goes through
    /// Tor: always for an onion address (there is no route to one except
    /// through it), and otherwise whenever <see cref="OnTor"/> holds.</summary>
    public bool NeedsTor(Uri target) => target is not null
        && (OnionAddress.IsOnion(target) || OnTor);

    /// <summary>Reads the stored setting, once (shared by every caller — two
    /// concurrent loads would otherwise both read and not agree).</summary>
    public Task EnsureLoadedAsync()
    {
        // The lock ensures a single load task, which is cached for this object's lifetime and
        // shared by later callers.
        lock (_lock)
            return _load ??= LoadAsync();
    }

    /// <summary>Flips the setting and persists it.</summary>
    public async Task SetAlwaysTorAsync(bool on)
    {
        await EnsureLoadedAsync();
        // Without Tor the setting can never turn on. An unchanged value neither saves nor raises
        // Changed.
        if (!TorAvailable || AlwaysTor == on)
            return;
        AlwaysTor = on;
        await _store.SaveAsync(SettingKey, on ? "1"u8.ToArray() : "0"u8.ToArray());
        Changed?.Invoke();
    }

    /// <summary>The proxy for a connection to <paramref name="target"/>, or
    /// <see langword="null"/> for a direct one. Waits for Tor if it is still
    /// starting; throws <see cref="TorRequiredException"/> if there should be
    /// one — a request must never quietly go out from the user's real address
    /// instead.</summary>
    public async Task<Uri?> ProxyForAsync(Uri target, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(target);
        await EnsureLoadedAsync();
        // With no Tor client, even an onion target gets a direct connection. The WebSocket
        // connector handles that case.
        if (_tor is null || !NeedsTor(target))
            return null;
        try
        {
            return await _tor.GetProxyAsync(cancellationToken);
        }
        catch (IOException e) when (e is not TorRequiredException)
        {
            // Other I/O failures are rewrapped so callers can tell a Tor failure apart. A
            // TorRequiredException already passes through unchanged.
            throw new TorRequiredException("Couldn't connect through Tor: " + e.Message, e);
        }
    }

    internal void NoteNode(Uri endpoint, bool forwarded = false)
    {
        // Repeating the same endpoint and flag raises no event, so listeners hear only real
        // changes.
        if (Node == endpoint && Forwarded == forwarded)
            return;
        Node = endpoint;
        Forwarded = forwarded;
        Changed?.Invoke();
    }

    private async Task LoadAsync()
    {
        try
        {
            var raw = await _store.LoadAsync(SettingKey);
            // Anything other than exactly "1" reads as off, and so does a stored "1" when Tor is
            // unavailable.
            AlwaysTor = TorAvailable && raw is not null && Encoding.ASCII.GetString(raw) == "1";
        }
        catch (Exception e) when (e is IOException or InvalidOperationException)
        {
            // An unreadable store falls back to off rather than failing the load.
            AlwaysTor = false;
        }
    }
}
