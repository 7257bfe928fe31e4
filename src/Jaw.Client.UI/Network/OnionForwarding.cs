namespace Jaw.Client.UI.Network;

using Jaw.Client.UI.Messaging;
using Jaw.Core.Protocol;

/// <summary>Consented relaying of onion connections through the serving node.</summary>
/// <remarks>
///   Reads of an onion go through the serving node's forwarder (<c>/ws/forward?to=…</c>).
///   The first attempt at any onion stops at an explicit permission, and only allowed onions are
///   relayed afterwards; dismissing remembers nothing, so every later attempt asks again exactly as
///   once. The allowance lives under one local-store key.
/// </remarks>
public sealed class OnionForwarding
{
    /// <summary>Local-store key for the onions this device consented to relay (one line each).</summary>
    internal const string AllowedKey = "network/forward-allowed";

    /// <summary>An allowance which fills up stops growing rather than failing.</summary>
    private const int MaxAllowed = 200;

    private readonly ILocalStore _store;

    // Modified by several concurrent asks before awaiting — guarded, and never while holding the
    // lock across an await.
    private readonly Lock _lock = new();
    private HashSet<string>? _allowed;

    /// <param name="servingNode">
    ///   <b>The node which served the directory this client reads.</b> Reads go through THIS node's
    ///   forwarder.
    /// </param>
    public OnionForwarding(ILocalStore store, Uri servingNode)
    {
        _store = store;
        ServingNode = servingNode ?? throw new ArgumentNullException(nameof(servingNode));
    }

    public Uri ServingNode { get; }
    /// <summary>Fired when <see cref="Pending"/> appears, changes or clears.</summary>
    public event Action? Changed;
    /// <summary>The onion awaiting permission — render a consent dialog while this is set.</summary>
    public Uri? Pending { get; private set; }

    /// <summary>
    ///   Where reads of <paramref name="onion"/> go: <see cref="ServingNode"/>'s own
    ///   <c>/ws/forward</c> endpoint, with the onion's host passed escaped in the <c>to</c> query.
    /// </summary>
    public Uri ForwardEndpoint(Uri onion)
    {
        ArgumentNullException.ThrowIfNull(onion);
        return new UriBuilder(ServingNode)
        {
            Scheme = ServingNode.Scheme == Uri.UriSchemeHttps ? "wss" : "ws",
            Path = "/ws/forward",
            Query = "to=" + Uri.EscapeDataString(onion.Host),
        }.Uri;
    }

    /// <summary>Whether this device has consented to relay connections TO <paramref name="onion"/>.</summary>
    public async Task<bool> IsAllowedAsync(Uri onion)
    {
        ArgumentNullException.ThrowIfNull(onion);
        var allowed = await LoadAsync();
        using var _ = _lock.EnterScope();
        return allowed.Contains(onion.Host);
    }

    /// <summary>
    ///   A read reached the point of connecting to <paramref name="onion"/> without consent: ask the
    ///   user. NOT part of <see cref="ForwardEndpoint"/>.
    /// </summary>
    internal void Request(Uri onion)
    {
        // Non-onion addresses never raise a consent dialog.
        if (!OnionAddress.IsOnion(onion)) return;
        // A newer request replaces any earlier pending onion rather than queueing.
        Pending = onion;
        Changed?.Invoke();
    }

    /// <summary>Relay to <see cref="Pending"/> from now on. Persists.</summary>
    public async Task AllowPendingAsync()
    {
        var onion = Pending;
        if (onion is null) return;
        var allowed = await LoadAsync();
        byte[] bytes;
        using (var _ = _lock.EnterScope())
        {
            // At MaxAllowed the host is not added, yet Pending still clears below, so the user
            // sees success and the next attempt asks again.
            if (allowed.Count < MaxAllowed) allowed.Add(onion.Host);
            // The lines are built while locked so a concurrent add cannot change the set during
            // the join; only the save runs unlocked.
            bytes = System.Text.Encoding.ASCII.GetBytes(string.Join('\n', allowed));
        }
        await _store.SaveAsync(AllowedKey, bytes);
        Pending = null;
        Changed?.Invoke();
    }

    /// <summary>Refuse <see cref="Pending"/>; it remains unknown, so the next attempt asks again.</summary>
    public void DismissPending()
    {
        Pending = null;
        Changed?.Invoke();
    }

    private async Task<HashSet<string>> LoadAsync()
    {
        // Checked under the lock but the store read happens outside it, since the lock is never
        // held across an await.
        using (var _ = _lock.EnterScope()) if (_allowed is not null) return _allowed;
        var bytes = await _store.LoadAsync(AllowedKey);
        var loaded = bytes is null
            ? []
            : System.Text.Encoding.ASCII.GetString(bytes)
                .Split('\n', StringSplitOptions.RemoveEmptyEntries)
                .Where(OnionAddress.IsV3).Take(MaxAllowed);
        using var scope = _lock.EnterScope();
        // Another ask may have loaded the set while this one awaited the store; ??= keeps the
        // first set so every caller shares one instance and no allowance is lost.
        return _allowed ??= new HashSet<string>(loaded, StringComparer.Ordinal);
    }
}
