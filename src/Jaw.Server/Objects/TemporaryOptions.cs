namespace Jaw.Server.Objects;

using Microsoft.Extensions.Configuration;

/// <summary>
/// How much a node is willing to cache for other nodes' rooms — the tier below the
/// free allowance.
///
/// A node forwards every sealed object it is handed into the room: its Members
/// verify the signature and key before caching, and forward only objects valid
/// against their own copy of the roster, so a node cannot spend one MB forwarded
/// per member that joins and never settles. Bandwidth is the node's choice — the
/// operator picks how much, or none, and the room budget then
/// decides how big a room can get on that node's view.
///
/// Keys are Jaw:Storage:Temporary:* in config.json.
/// </summary>
public sealed record TemporaryOptions
{
    /// <summary>
    /// Most bytes a single room may cache on this node, or <c>null</c> — the default —
    /// for Jaw.Server's own built-in value. <c>0</c> means none at all: this node
    /// neither caches nor forwards for rooms it does not reside in.
    /// </summary>
    public long? BytesPerRoom { get; init; }

    /// <summary>
    /// Most bytes this node will cache in total, across every room, or <c>null</c> for
    /// the default; otherwise the same rule as <see cref="BytesPerRoom"/>.
    /// </summary>
    public long? Bytes { get; init; }

    /// <summary>Reads Jaw:Storage:Temporary:* from configuration.</summary>
    public static TemporaryOptions From(IConfiguration configuration)
    {
        // A null configuration fails here rather than later inside GetValue.
        ArgumentNullException.ThrowIfNull(configuration);

        // A missing key or an empty value yields null, meaning the built-in default, which is
        // distinct from an explicit 0 that disables caching.
        return new()
        {
            BytesPerRoom    = configuration.GetValue<long?>("Jaw:Storage:Temporary:BytesPerRoom"),
            Bytes           = configuration.GetValue<long?>("Jaw:Storage:Temporary:Bytes")
        };
    }
}
