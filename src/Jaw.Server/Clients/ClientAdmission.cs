using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;

namespace Jaw.Server.Clients;

// Each connection holds a socket and the work serving it, so a page that opens
// a hundred thousand WebSockets -- or pairs them -- has taken your listener's
// descriptors and threads, not just its network bandwidth. This is a cap on
// connections per source, not connections total.
// The source is the connection's address rather than an account, because most
// of what is opening them is not authenticated -- an open public listener, an
// identity being chosen, a stranger in front of a remote builder.
public sealed class ClientAdmission
{
    public const string Unattributed = "unattributed";

    private ClientOptions _options;
    private readonly ConcurrentDictionary<string, int> _bySource;
    private int _unregistered;

    public ClientAdmission(ClientOptions options)
    {
        _options = options;
        _bySource = new ConcurrentDictionary<string, int>(StringComparer.Ordinal);
    }

    // The string the admission counts against and the listing reports, so an
    // address seen two ways cannot become two strangers: a request coming
    // through this node's few addresses is attributed to the address in front
    // of it, and IPv6 is taken as its /64 rather than by temporary address. A
    // source we cannot name is one bucket of its own rather than an existing
    // internet's quota of the strangers in it.
    public static string SourceOf(IPAddress remote, string forwardedFor)
    {
        if (remote is null) return Unattributed;
        if (IPAddress.IsLoopback(remote) || (remote.IsIPv4MappedToIPv6 && IPAddress.IsLoopback(remote.MapToIPv4())))
        {
            // One of our own addresses, so trust whoever forwarded this here --
            // their last hop, which nothing in the request chooses for them.
            var last = forwardedFor?.Split(',').LastOrDefault()?.Trim();
            // A missing, unparsable or loopback last hop leaves no outside address to charge.
            if (!string.IsNullOrEmpty(last) && IPAddress.TryParse(last, out var forwarded) && !IPAddress.IsLoopback(forwarded))
            remote = forwarded;
            else return Unattributed;
        }
        // A mapped IPv4 address counts as the plain IPv4 source, so one client over a dual-stack
        // socket is not split in two.
        if (remote.IsIPv4MappedToIPv6) remote = remote.MapToIPv4();

        if (remote.AddressFamily == AddressFamily.InterNetworkV6)
        {
            var b = remote.GetAddressBytes();
            // Zeroing the interface half makes every address in one /64 a single source, e.g.
            // 2001:db8:1:2:a:b:c:d becomes "2001:db8:1:2::/64".
            Array.Clear(b, 8, 8);
            return new IPAddress(b) + "/64";
        }
        return remote.ToString();
    }

    // How many live connections a source has open right now.
    public int CountOf(string source)
        => _bySource.TryGetValue(source, out var n) ? n : 0;

    public Lease? TryAdmit(string source)
    {
        ArgumentNullException.ThrowIfNull(source);
        // Unattributed traffic shares one key, so it gets its own cap.
        var limit = source == Unattributed
            ? _options.MaxConnectionsWithoutAddress
            : _options.MaxConnectionsPerAddress;

        while (true)
        {
            var count = CountOf(source);
            if (count >= limit) return null;
            // A count of zero means no entry, so the first admission must add the key; if another
            // thread adds or changes it first, TryAdd or TryUpdate fails and the loop rereads the
            // count rather than overshooting the limit.
            var ok = count == 0
                ? _bySource.TryAdd(source, 1)
                : _bySource.TryUpdate(source, count + 1, count);
            if (ok) return new Lease(() => Release(source));
        }
    }

    // Connections we have never seen a header for: a client that cannot say who
    // it is has no source to charge, so there is one bucket for all of them and
    // a small cap on it, because a map of addresses is no use to it.
    public Lease? TryUnregistered()
    {
        // Increment first, then check: concurrent callers each see their own count, and the one
        // that overshoots gives its slot back before returning null.
        if (Interlocked.Increment(ref _unregistered) > _options.MaxUnregisteredConnections)
        {
            Interlocked.Decrement(ref _unregistered);
            return null;
        }
        return new Lease(() => Interlocked.Decrement(ref _unregistered));
    }

    void Release(string source)
    {
        while (true)
        {
            if (!_bySource.TryGetValue(source, out var count)) return;
            // Removing with the exact pair only succeeds if the count is still the one read, so a
            // concurrent admission is never erased; dropping the key at one keeps the map limited
            // to sources with live connections.
            var ok = count <= 1
                ? _bySource.TryRemove(new KeyValuePair<string, int>(source, count))
                : _bySource.TryUpdate(source, count - 1, count);
            if (ok) return;
        }
    }

    // Returning it twice must not count it back out twice, because the caller
    // that admitted a connection is not the one that finds out how it ended --
    // and a connection ends more ways than one, a stream that completes while
    // the socket carries on being the obvious one.
    public sealed class Lease(Action release) : IDisposable
    {
        private int _released;
        public void Dispose()
        {
            // Only the first Dispose runs the release; later calls see 1 and do nothing.
            if (Interlocked.Exchange(ref _released, 1) == 0) release();
        }
    }
}
