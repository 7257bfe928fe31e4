/*
 * Bridges a browser WebSocket to a Tor onion node that is listed in the local node directory, when
 * forwarding is enabled and a connection slot is free. HandleAsync checks the requested host,
 * dials the node, then accepts the browser socket. It relays the first three handshake frames
 * itself and checks the node's identity along the way. After that, two pumps copy messages in each
 * direction, limited by a byte-rate budget, while an idle watchdog runs beside them. When either
 * pump or the watchdog finishes, the session is cancelled, both sockets are closed and the slot is
 * returned.
 */
using System.Buffers;
using System.Diagnostics;
using System.Net.Http;
using System.Formats.Cbor;
using System.Net.WebSockets;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.AspNetCore.Http;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Tor;

/// Opt-in forwarding of a browser's WebSocket to the onion address of a known node.
public sealed partial class OnionForwarder : IDisposable
{
    /// <summary>
    /// The node hello has a higher cap than the client hello and auth frames because it carries a
    /// whole encoded node record.
    /// </summary>
    private const int MaxHandshakeBytes = 4096, MaxNodeHelloBytes = 65536;
    private readonly ForwardOptions _options;
    private readonly Core.Records.RecordDirectory<Core.Identity.NodeId, Core.Records.NodeRecord> _nodes;
    private readonly IPeerDialer _dialer; private readonly ILogger<OnionForwarder> _logger;
    /// <summary>
    /// Counts concurrent forwarded sessions. It starts full at MaxConnections, and each session
    /// takes one slot and gives it back when the session ends.
    /// </summary>
    private readonly SemaphoreSlim _slots;

    public OnionForwarder(
        ForwardOptions options,
        Core.Records.RecordDirectory<Core.Identity.NodeId, Core.Records.NodeRecord> nodes,
        IPeerDialer dialer, ILogger<OnionForwarder> logger)
    {
        _options = options;
        _nodes = nodes;
        _dialer = dialer;
        _logger = logger;
        _slots = new SemaphoreSlim(_options.MaxConnections, _options.MaxConnections);
    }

    /// The node record behind an onion host, only if that host is listed in a real record.
    public Core.Records.NodeRecord? RecordFor(string host) =>
        OnionAddress.IsV3(host)
            ? _nodes.All.FirstOrDefault(r => r.Endpoints.Any(e => Uri.TryCreate(e, UriKind.Absolute, out var uri) &&
                                                                 string.Equals(uri.Host, host, StringComparison.Ordinal)))
            : null;

    /// Accepts the browser's WebSocket and forwards it, after validating the target.
    public async Task<IResult> HandleAsync(HttpContext context, CancellationToken stopping)
    {
        ArgumentNullException.ThrowIfNull(context);
        // Returns 404 when forwarding is disabled, so the endpoint looks absent rather than
        // refused.
        if (!_options.Enabled) return Results.NotFound();
        if (!context.WebSockets.IsWebSocketRequest) return Results.BadRequest("WebSocket required.");

        // The host is lower-cased here because every later host comparison is ordinal.
        var host = context.Request.Query["to"].ToString().Trim().ToLowerInvariant();
        var target = RecordFor(host);
        // The host is cut to 70 characters for the log entry, so an oversized query value cannot
        // fill the log.
        if (target is null) { LogRefused(host.Length > 70 ? host[..70] : host); return Results.NotFound("Not a known onion node."); }
        // Wait(0) takes a slot without blocking; when none is free, the request gets 503 at once.
        if (!_slots.Wait(0)) return Results.StatusCode(StatusCodes.Status503ServiceUnavailable);

        // The try begins only after a slot is taken. Every return inside it, including the 502 and
        // unverified paths, passes through the finally that releases the slot.
        try
        {
            WebSocket upstream;
            try
            {
                // Dialing over Tor may be slow, so it gets its own 90-second limit, and it still
                // stops early when the server is shutting down.
                using var dialing = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                dialing.CancelAfter(TimeSpan.FromSeconds(90));
                // The dial goes to the node before the browser socket is accepted, so a failed
                // dial can still answer with a plain HTTP 502.
                upstream = await _dialer.ConnectAsync(new Uri("ws://" + host + "/ws/client"), dialing.Token).ConfigureAwait(false);
            }
            catch (Exception ex) when (ex is WebSocketException or HttpRequestException or IOException or OperationCanceledException)
            {
                // Cancellation lands here too, both from the 90-second limit and from server
                // shutdown, and either way the browser sees 502.
                LogDialFailed(target.Id, ex.Message); return Results.StatusCode(StatusCodes.Status502BadGateway);
            }
            using (upstream)
            {
                using var browser = await context.WebSockets.AcceptWebSocketAsync().ConfigureAwait(false);

                using var session = CancellationTokenSource.CreateLinkedTokenSource(stopping);
                var authenticated = await RelayVerifiedHandshakeAsync(browser, upstream, host, session.Token).ConfigureAwait(false);
                if (authenticated is null)
                {
                    LogNotVerified(target.Id);
                    await CloseQuietlyAsync(browser);
                    // Drop the upstream too: the whole point is that an unverified peer is not a usable path.
                    await CloseQuietlyAsync(upstream);
                    return Results.Empty;
                }

                // From here on, the logs name the identity the far end proved, not the record that
                // the host lookup found.
                target = authenticated;
                LogForwarding(target.Id);
                var activity = new Activity(_options.IdleTimeout);
                // Both pumps share one Activity, so traffic in either direction keeps the session
                // from going idle.
                var downstream = PumpAsync(browser, upstream, activity, session.Token);
                var upward = PumpAsync(upstream, browser, activity, session.Token);
                var watchdog = activity.WatchAsync(session.Token);
                // The session ends as soon as either side closes or fails, or the watchdog sees no
                // traffic for IdleTimeout.
                await Task.WhenAny(downstream, upward, watchdog);
                // Cancelling first stops the other pump and the watchdog before the sockets close
                // under them.
                await session.CancelAsync();
                await CloseQuietlyAsync(browser);
                await CloseQuietlyAsync(upstream);
                LogEnded(target.Id);
            }
        }
        finally { _slots.Release(); }
        return Results.Empty;
    }

    /// Relays the handshake while checking the far end is the node the URL names.
    private async Task<NodeRecord?> RelayVerifiedHandshakeAsync(WebSocket browser, WebSocket upstream,
                                                                string host, CancellationToken stopping)
    {
        // Linked to the session token, so cancelling the session also stops the handshake.
        using var timeout = CancellationTokenSource.CreateLinkedTokenSource(stopping);
        // This limit covers the whole three-frame exchange, not each frame.
        timeout.CancelAfter(TimeSpan.FromSeconds(60));
        try
        {
            // The browser's hello is read and checked first, before anything is sent upstream. Its
            // body is kept, because the node's proof is checked against it.
            var clientHello = await ReceiveFrameAsync(
                browser, FrameType.ClientHello, MaxHandshakeBytes, timeout.Token).ConfigureAwait(false);
            if (clientHello is null) return null;
            await upstream.SendAsync(clientHello.Raw, WebSocketMessageType.Binary, true, timeout.Token).ConfigureAwait(false);

            var nodeHello = await ReceiveFrameAsync(upstream, FrameType.ClientHello, MaxNodeHelloBytes, timeout.Token).ConfigureAwait(false);
            // The node's hello must decode as a node record with a valid signature that lists this
            // host. Only then is it passed on to the browser.
            if (nodeHello is null || !NamesHost(nodeHello.Body, host)) return null;
            await browser.SendAsync(nodeHello.Raw, WebSocketMessageType.Binary, true, timeout.Token).ConfigureAwait(false);

            var upstreamAuth = await ReceiveFrameAsync(upstream, FrameType.ClientAuth, MaxHandshakeBytes, timeout.Token).ConfigureAwait(false);
            if (upstreamAuth is null) return null;

            // The far end must prove the identity it answered with, and that identity must already be known
            // at this host's address; otherwise a relay could copy someone else's public record and complete.
            // The device's own proof comes after this and is relayed like any other frame.
            var authenticated = NodeRecord.Decode(nodeHello.Body);
            // Checks the node's auth frame against the identity key from its hello and the
            // browser's hello. A failure here is caught below as a rejected handshake.
            ClientHandshake.VerifyNode(nodeHello.Body, upstreamAuth.Body, authenticated.Id.Key, clientHello.Body);
            if (!KnownAt(authenticated.Id, host)) return null;

            // The node's auth reaches the browser only after both checks pass, so the browser
            // never finishes a handshake with an unverified node.
            await browser.SendAsync(upstreamAuth.Raw, WebSocketMessageType.Binary, true, timeout.Token).ConfigureAwait(false);
            return authenticated;
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or FormatException
                                   or CborContentException or OverflowException or ArgumentException or InvalidOperationException
                                   or HandshakeException)
        {
            // Any decode, socket, timeout or verification failure counts the same way: the
            // handshake is unverified and the caller closes both sockets.
            return null;
        }
    }

    private static bool NamesHost(byte[] nodeHello, string host)
    {
        try
        {
            // The node's hello is its encoded node record. Anything else throws and counts as not
            // naming the host.
            var record = NodeRecord.Decode(nodeHello);
            return record.VerifySignature() && ListsHost(record, host);
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException
                                   or FormatException or ArgumentException)
        { return false; }
    }

    private bool KnownAt(NodeId node, string host) =>
        _nodes.TryGet(node, out var record) && ListsHost(record, host);

    /// <summary>
    /// Endpoints that do not parse as absolute URIs are skipped rather than failing the whole
    /// check.
    /// </summary>
    private static bool ListsHost(NodeRecord record, string host) =>
        record.Endpoints.Any(e => Uri.TryCreate(e, UriKind.Absolute, out var uri) &&
                                  string.Equals(uri.Host, host, StringComparison.Ordinal));

    /// <summary>
    /// Returns null when the message is not binary, when the peer closes, when the message is too
    /// large, or when the frame type differs. The raw bytes are kept so they can be relayed exactly
    /// as received.
    /// </summary>
    private static async Task<RawFrame?> ReceiveFrameAsync(WebSocket socket, FrameType type, int maxBytes,
                                                           CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>();
        if (await ReceiveMessageAsync(socket, buffer, cancellationToken, maxBytes).ConfigureAwait(false) != WebSocketMessageType.Binary) return null;
        var frame = Frame.Decode(buffer.WrittenMemory);
        return frame.Type == type ? new RawFrame(buffer.WrittenMemory.ToArray(), frame.Body) : null;
    }

    /// <summary>
    /// Collects one whole WebSocket message, which may come in several fragments, into the buffer.
    /// It returns the message type, or null on a close or once the size goes past maxBytes. The
    /// default cap of 1 &lt;&lt; 20 is 1,048,576 bytes.
    /// </summary>
    private static async Task<WebSocketMessageType?> ReceiveMessageAsync(WebSocket socket, ArrayBufferWriter<byte> buffer,
                                                                         CancellationToken cancellationToken, int maxBytes = 1 << 20)
    {
        buffer.Clear();
        while (true)
        {
            // Asks for at least 16 KiB of free space on each read, so a large message grows the
            // buffer in chunks.
            var result = await socket.ReceiveAsync(buffer.GetMemory(16 << 10), cancellationToken).ConfigureAwait(false);
            if (result.MessageType == WebSocketMessageType.Close) return null;
            buffer.Advance(result.Count);
            // The size is checked after each fragment, so a message is dropped as soon as the
            // total passes the cap, even before its last fragment arrives.
            if (buffer.WrittenCount > maxBytes) return null;
            if (result.EndOfMessage) return result.MessageType;
        }
    }

    private async Task PumpAsync(WebSocket from, WebSocket to, Activity activity,
                                 CancellationToken cancellationToken)
    {
        var buffer = new ArrayBufferWriter<byte>();
        var clock = Stopwatch.StartNew();
        long sent = 0;
        try
        {
            // Copies whole messages one at a time and keeps their text or binary type. A close, or
            // an error from either socket, ends the pump quietly.
            while (!cancellationToken.IsCancellationRequested)
            {
                var type = await ReceiveMessageAsync(from, buffer, cancellationToken).ConfigureAwait(false);
                if (type is null) return;
                activity.Touch();
                await to.SendAsync(buffer.WrittenMemory, type.Value, true, cancellationToken).ConfigureAwait(false);
                sent += buffer.WrittenCount;
                // Sets a per-direction rate limit. With MaxBytesPerSecond at 1000, after 5000
                // bytes sent and 2 seconds elapsed, due is 5 − 2 = 3 seconds of delay before the
                // next read.
                var due = TimeSpan.FromSeconds(sent / (double)_options.MaxBytesPerSecond) - clock.Elapsed;
                if (due > TimeSpan.Zero) await Task.Delay(due, cancellationToken).ConfigureAwait(false);
            }
        }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException) { }
    }

    // Bound on abandoned closes: the peer may already be gone, which is the usual reason to close here.
    private static async Task CloseQuietlyAsync(WebSocket socket)
    {
        // Each close gets its own 3-second limit, unrelated to the session token, which is usually
        // already cancelled by this point.
        using var bounded = new CancellationTokenSource(TimeSpan.FromSeconds(3));
        try { await socket.CloseAsync(WebSocketCloseStatus.NormalClosure, null, bounded.Token); }
        catch (Exception ex) when (ex is WebSocketException or OperationCanceledException or IOException or ObjectDisposedException) { }
    }

    public void Dispose() => _slots.Dispose();

    /// <summary>
    /// Raw is the whole received message, which is relayed. Body is the decoded frame body, which
    /// is used for the checks.
    /// </summary>
    private sealed record RawFrame(byte[] Raw, byte[] Body);

    /// <summary>
    /// Tracks the time of the last message in either direction. Interlocked is used because both
    /// pumps update it at once while the watchdog reads it.
    /// </summary>
    private sealed class Activity(TimeSpan idle)
    {
        private long _last = Stopwatch.GetTimestamp();
        public void Touch() => Interlocked.Exchange(ref _last, Stopwatch.GetTimestamp());

        public async Task WatchAsync(CancellationToken cancellationToken)
        {
            try
            {
                // Polls every quarter of the idle time, kept between 1 and 30 seconds. For
                // example, 60 seconds polls every 15 and 10 minutes every 30, so an idle session
                // may last up to one poll longer than the limit.
                while (Stopwatch.GetElapsedTime(Interlocked.Read(ref _last)) < idle)
                    await Task.Delay(TimeSpan.FromSeconds(Math.Min(30, Math.Max(1, idle.TotalSeconds / 4))), cancellationToken);
            }
            catch (OperationCanceledException) { }
        }
    }

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Refused to forward to {Host}: not an onion address in a known node record")]
    private partial void LogRefused(string host);

    [LoggerMessage(Level = LogLevel.Information,
        Message = "Couldn't reach onion node {Node} to forward a web app connection: {Reason}")]
    private partial void LogDialFailed(NodeId node, string reason);

    [LoggerMessage(Level = LogLevel.Warning,
        Message = "Stopped forwarding to the onion address of {Node}: the far side didn't prove it is that node (or a node known there)")]
    private partial void LogNotVerified(NodeId node);

    [LoggerMessage(Level = LogLevel.Information, Message = "Forwarding a web app connection to onion node {Node}")]
    private partial void LogForwarding(NodeId node);

    [LoggerMessage(Level = LogLevel.Information, Message = "Forwarded connection to onion node {Node} ended")]
    private partial void LogEnded(NodeId node);
}
