using Jaw.Core.Protocol;
using Jaw.Server.Tor;

namespace Jaw.Server.Voice;

/// <summary>
/// Configuration for the node's calls, read from the config file's <c>Jaw:Voice:</c>
/// section. Calls are on by default; turning them off stops the node both from placing
/// calls of its own and from hosting other nodes' calls. The test page stays off and is
/// a development tool: it serves HTML at <c>/voice</c> that calls <c>getUserMedia</c>, which
/// browsers permit only on secure origins, so it cannot run over Tor or on a bare LAN.
/// </summary>
public sealed class VoiceOptions
{
    /// <summary>
    /// The per-session participant cap's ceiling: <c>MaxParticipants</c> is clamped to it.
    /// </summary>
    public const int ParticipantLimit = 100;

    /// <summary>
    /// A test page at <c>/voice</c>: two-party and conference voice in the browser, for
    /// verifying this node's voice endpoints by ear. Serves HTML and drives
    /// <c>getUserMedia</c>, which browsers reject on HTTP to a non-loopback origin, so
    /// enable it only behind HTTPS or for a LAN exercise.
    /// </summary>
    public bool TestPage { get; init; }

    /// <summary>Read from the host configuration; absent sections keep the defaults.</summary>
    public static VoiceOptions From(IConfiguration configuration)
    {
        // Configuration is required; a null one throws rather than silently yielding the defaults.
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection("Jaw:Voice");
        // Defaults are read off a fresh instance.
        var defaults = new VoiceOptions();
        // An absent PublicAddresses section reads as an empty list, so the node then offers no UDP
        // addresses.
        var publicAddresses = section.GetSection("PublicAddresses").Get<string[]>() ?? [];
        // Each numeric setting is forced into range here rather than rejected: UdpPort to
        // 0..65535, MaxWebSockets to 1..5000, MaxSessions to at least 1, MaxParticipants to
        // 2..ParticipantLimit. A configured MaxParticipants of 500 becomes 100, one of 1 becomes
        // 2. Entries in PublicAddresses that don't parse as IP addresses are dropped, without a
        // warning; the timeouts are taken as configured, with no bounds.
        return new VoiceOptions
        {
            Enabled = section.GetValue("Enabled", defaults.Enabled),
            // Voice is TCP only while the node runs everything through Tor: an onion address
            // has no UDP form.
            Udp = !OnionOptions.From(configuration).EverythingThroughTor,
            UdpPort = Math.Clamp(section.GetValue("UdpPort", defaults.UdpPort), 0, 65535),
            WebSocketHandshakeTimeout = section.GetValue(
                "WebSocketHandshakeTimeout", defaults.WebSocketHandshakeTimeout),
            MaxWebSockets = Math.Clamp(
                section.GetValue("MaxWebSockets", defaults.MaxWebSockets), 1, 5000),
            PublicAddresses =
            [
                .. publicAddresses.Select(a => System.Net.IPAddress.TryParse(a, out var ip) ? ip : null)
                    .OfType<System.Net.IPAddress>(),
            ],
            TestPage = section.GetValue("TestPage", defaults.TestPage),
            MaxSessions = Math.Max(1, section.GetValue("MaxSessions", defaults.MaxSessions)),
            MaxParticipants = Math.Clamp(
                section.GetValue("MaxParticipants", defaults.MaxParticipants), 2, ParticipantLimit),
            HandshakeTimeout = section.GetValue("HandshakeTimeout", defaults.HandshakeTimeout),
            IdleTimeout = section.GetValue("IdleTimeout", defaults.IdleTimeout),
        };
    }

    /// <summary>
    /// Whether the node will place calls and let peers place calls to it. On by default.
    /// </summary>
    public bool Enabled { get; init; } = true;

    /// <summary>
    /// Whether calls carry their voice over UDP, as well as over the connection's own TCP
    /// stream. UDP lowers the latency; TCP is the guaranteed carrier, and is all there is
    /// over a Tor connection. Off when the node runs everything through Tor.
    /// </summary>
    public bool Udp { get; init; } = true;

    /// <summary>
    /// The port a peer addresses its call datagrams to: the same on every public address, so
    /// a claim is just the address and this port. 0 lets the OS pick one.
    /// </summary>
    public int UdpPort { get; init; } = 50000;

    /// <summary>
    /// How long a peer who has dialled the call socket may take to send the first frame;
    /// without one the connection is dropped.
    /// </summary>
    public TimeSpan WebSocketHandshakeTimeout { get; init; } = TimeSpan.FromSeconds(90);

    /// <summary>
    /// How many call connections may be unauthenticated at once. When a peer can't reach the
    /// node over UDP this is all its voice rides.
    /// </summary>
    public int MaxWebSockets { get; init; } = 200;

    /// <summary>
    /// The addresses to tell peers the UDP port is reachable at. Empty, the node doesn't
    /// offer UDP.
    /// </summary>
    public IReadOnlyList<System.Net.IPAddress> PublicAddresses { get; init; }
        = Array.Empty<System.Net.IPAddress>();

    /// <summary>
    /// How many call sessions this node holds at once, hosted and placed together; a
    /// request to place beyond it answers busy.
    /// </summary>
    public int MaxSessions { get; init; } = 50;

    /// <summary>
    /// How many parties one call hosted here may have. Past two it runs as a conference:
    /// the host mixes instead of relaying.
    /// </summary>
    public int MaxParticipants { get; init; } = 25;

    /// <summary>
    /// How long a peer may take to send its hello before the connection is dropped.
    /// </summary>
    public TimeSpan HandshakeTimeout { get; init; } = TimeSpan.FromSeconds(15);

    /// <summary>
    /// How long a connection may go without anything to say, with voice frames counting,
    /// before it's dropped.
    /// </summary>
    public TimeSpan IdleTimeout { get; init; } = TimeSpan.FromSeconds(30);
}
