using Jaw.Core.Crypto;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Tor;
using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Peers;

/// <summary>This node's identity plus its advertised endpoints, signed as a
/// record and re-signed (sequence bumped) whenever that set changes - which
/// is how the Tor side enters the mesh: once the onion host is up, the
/// endpoint is added and gossiped like any other, by the same bootstrap path
/// clearnet reachability already uses. With <c>Jaw:PublicEndpoints</c> set,
/// only those are advertised (plus the onion one).</summary>
public sealed partial class LocalNode
{
    /// <summary>
    /// Configured endpoints after the onion-only and transport filters; SetOnionHost rebuilds the
    /// advertised list from this, never from _endpoints, so repeated calls don't accumulate
    /// entries.
    /// </summary>
    private readonly IReadOnlyList<string> _configured;
    private readonly TimeProvider _time;
    /// <summary>
    /// Guards _endpoints and _record together so a reader never sees a record signed over a
    /// different endpoint list.
    /// </summary>
    private readonly Lock _lock = new();
    private IReadOnlyList<string> _endpoints;
    private NodeRecord _record;

    public LocalNode(
        NodeIdentity identity,
        Microsoft.Extensions.Configuration.IConfiguration configuration,
        TimeProvider time,
        Microsoft.Extensions.Logging.ILogger<LocalNode>? logger = null)
    {
        ArgumentNullException.ThrowIfNull(identity);
        ArgumentNullException.ThrowIfNull(time);
        Identity = identity;
        _time = time;
        Onion = OnionOptions.From(configuration);

        var configured = configuration.GetSection("Jaw:PublicEndpoints").Get<string[]>()
            ?? Array.Empty<string>();
        // onion-only: never advertise (or gossip) a clearnet address
        if (Onion.EverythingThroughTor)
        {
            // Logging happens before the filter so each dropped clearnet entry is reported once,
            // at construction.
            foreach (var clear in configured.Where(e => !OnionAddress.IsOnion(e)))
                if (logger is not null)
                    LogDroppedClearnet(logger, clear);
            configured = configured.Where(OnionAddress.IsOnion).ToArray();
        }
        // a signed record is integrity, not confidentiality: gossiping
        // ws:// among wss:// is the wss-stripping downgrade, so plain endpoints
        // are only ever dialed by others, never advertised
        AllowInsecureEndpoints = configuration.GetValue(
            "Jaw:Peers:AllowInsecureEndpoints", defaultValue: false);
        if (!AllowInsecureEndpoints)
        {
            // Runs after the onion-only filter, so an endpoint already dropped there isn't logged
            // twice.
            foreach (var plain in configured.Where(e => !TransportPolicy.IsProtected(e)))
                if (logger is not null)
                    LogDroppedInsecure(logger, plain);
            configured = configured.Where(TransportPolicy.IsProtected).ToArray();
        }
        _configured = configured;
        _endpoints = _configured;
        // PublicOnly reflects whether a record filter exists in configuration, independent of how
        // many configured endpoints survived the filters above.
        PublicOnly = EndpointScope.RecordFilter(configuration) is not null;

        var now = time.GetUtcNow();
        // The first sequence is the wall clock in milliseconds, so a restarted node normally
        // starts above the sequence it signed before the restart.
        _record = NodeRecord.Create(identity.Key, _endpoints, (ulong)now.ToUnixTimeMilliseconds(), now);
    }

    public NodeIdentity Identity { get; }
    public OnionOptions Onion { get; }

    /// <summary>Whether <c>Jaw:PublicEndpoints</c> set an explicit advertised
    /// set - the filter the server applies to inbound record gossip, so a
    /// node configured public-only admits nothing introducing anything else.
    /// (Entered through <see cref="SetOnionHost"/>, the one path that appends
    /// the onion endpoint after the filter.)</summary>
    public bool PublicOnly { get; }

    /// <summary>Whether plain (<c>ws://</c>) endpoints are advertised and
    /// dialed - false unless <c>Jaw:Peers:AllowInsecureEndpoints</c> opted in
    /// (a development mesh, not a deployment).</summary>
    public bool AllowInsecureEndpoints { get; }

    /// <summary>The advertised endpoint URLs, in record order (configured
    /// clearnet first, then the discovered onion address, then configured
    /// onion ones).</summary>
    public IReadOnlyList<string> Endpoints
    {
        get { lock (_lock) return _endpoints; }
    }

    /// <summary>The current signed record for THIS node - what the server
    /// serves, queries, and gossips. Cheap (no signature work per call).</summary>
    public NodeRecord Record
    {
        get { lock (_lock) return _record; }
    }

    /// <summary>Adds the onion hostname to the advertised set and re-signs
    /// with a higher sequence. No-op for non-onion hosts (including loopback)
    /// or when onion hosting is off; returns false when nothing changed. Fires
    /// <see cref="EndpointsChanged"/> (outside the lock) so the server's
    /// outbound peers can re-dial to include the new endpoint.</summary>
    public bool SetOnionHost(string host)
    {
        // Anything not a v3 onion host, loopback included, leaves the record untouched and fires
        // no event.
        if (!Onion.Hosts || !OnionAddress.IsV3(host))
            return false;
        var endpoint = "ws://" + host + "/ws/peer";
        lock (_lock)
        {
            // after the configured clearnet endpoints, ahead of any configured
            // onion ones (without repeating the discovered address)
            var ordered = new List<string>();
            ordered.AddRange(_configured.Where(e => !OnionAddress.IsOnion(e)));
            ordered.Add(endpoint);
            // Excluding the discovered endpoint keeps it from appearing twice when it is also
            // configured.
            ordered.AddRange(_configured.Where(e => OnionAddress.IsOnion(e) && e != endpoint));
            IReadOnlyList<string> endpoints = [.. ordered];
            // Comparing against the current list makes a repeated call with the same host a no-op:
            // no new sequence, no event.
            if (endpoints.SequenceEqual(_endpoints, StringComparer.Ordinal))
                return false;
            _endpoints = endpoints;
            SignLocked();
        }
        // Invoked outside the lock so handlers can read Record or Endpoints, or call Refresh,
        // without deadlocking.
        EndpointsChanged?.Invoke();
        return true;
    }

    // let the Tor address flow through the same outbound machinery as
    // bootstrap peers, without the server knowing Tor exists
    public event Action? EndpointsChanged;

    /// <summary>Re-signs over the current endpoint set with a fresh (strictly
    /// higher) sequence - for when that set is unchanged but the record
    /// should be refreshed anyway (identity code rotation). Returns the new
    /// record; callers persist and gossip it.</summary>
    public NodeRecord Refresh()
    {
        lock (_lock) return SignLocked();
    }

    /// <summary>
    /// Caller must hold _lock; reads and replaces _record.
    /// </summary>
    private NodeRecord SignLocked()
    {
        var now = _time.GetUtcNow();
        // next sequence strictly above the last, which in milliseconds the
        // clock normally provides; the max() keeps the ordering through
        // clock steps (NTP) and restarts regardless
        var sequence = Math.Max(_record.Sequence + 1, (ulong)now.ToUnixTimeMilliseconds());
        _record = NodeRecord.Create(Identity.Key, _endpoints, sequence, now);
        return _record;
    }

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Onion-only node: not advertising clearnet endpoint {Endpoint} (Jaw:PublicEndpoints)")]
    private static partial void LogDroppedClearnet(
        Microsoft.Extensions.Logging.ILogger logger, string endpoint);

    [Microsoft.Extensions.Logging.LoggerMessage(
        Level = Microsoft.Extensions.Logging.LogLevel.Warning,
        Message = "Not advertising {Endpoint} (Jaw:PublicEndpoints): plain ws:// can be tampered with on the way; use wss:// (or set Jaw:Peers:AllowInsecureEndpoints for a development mesh)")]
    private static partial void LogDroppedInsecure(
        Microsoft.Extensions.Logging.ILogger logger, string endpoint);
}
