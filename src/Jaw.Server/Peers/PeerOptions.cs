using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Peers;

/// <summary>
/// How the node keeps other nodes' records; values come from the "Jaw:Peers" section and missing keys keep the
/// initializer defaults.
/// </summary>
public sealed record PeerOptions
{
    /// <summary><c>Jaw:Peers:MaxNodeRecords</c> — at most this many node records (and node profiles) are kept.</summary>
    public int MaxNodeRecords { get; init; } = 10_000;

    /// <summary><c>Jaw:Peers:NodeRecordTtl</c> — a node record older than this is dropped; nodes re-sign theirs sooner.</summary>
    public TimeSpan NodeRecordTtl { get; init; } = TimeSpan.FromDays(7);

    /// <summary><c>Jaw:Peers:MaxClockSkew</c> — how far ahead of this node's clock a record may be issued.</summary>
    public TimeSpan MaxClockSkew { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary><c>Jaw:Peers:Seeds</c> — peer endpoints (<c>wss://host/ws/peer</c>) dialed at start, besides the nodes of
    /// the bootstrap file; whichever node answers there proves its key in the handshake.</summary>
    public IReadOnlyList<string> Seeds { get; init; } = [];

    public static PeerOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        PeerOptions defaults = new();
        IConfigurationSection section = configuration.GetSection("Jaw:Peers");
        return new PeerOptions
        {
            MaxNodeRecords = Math.Max(1, section.GetValue("MaxNodeRecords", defaults.MaxNodeRecords)),
            NodeRecordTtl = section.GetValue("NodeRecordTtl", defaults.NodeRecordTtl),
            MaxClockSkew = section.GetValue("MaxClockSkew", defaults.MaxClockSkew),
            Seeds = section.GetSection("Seeds").Get<string[]>() ?? []
        };
    }
}
