/*
 * Builds the naming components for the app-id namespace and wires them in dependency order:
 * registry first, then the witness over it, then statement gossip, then claim gossip, which needs
 * all three. Each is exposed as a read-only property.
 */
using Jaw.Core.Naming;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Naming;

/// <summary>
/// Same machinery as <see cref="HandleNames"/>, different namespace: a registry, a witness and
/// the claim and statement gossip, all using the AppId frames.
/// </summary>
public sealed class AppIdNames
{
    public AppIdNames(
        LocalNode local,
        RecordDirectory<Jaw.Core.Identity.NodeId, Jaw.Core.Records.NodeRecord> nodes,
        HandleOptions options, PeerOptions peerOptions,
        TimeProvider time, ILoggerFactory logs)
    {
        // These three arguments are dereferenced in this constructor, so they are checked up
        // front; the others are passed on as given.
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(peerOptions);
        ArgumentNullException.ThrowIfNull(logs);

        // Difficulty comes from the handle options and the clock-skew allowance from the peer
        // options.
        Registry = new HandleRegistry(
            new HandleRules(options.Difficulty, int.MaxValue), time, peerOptions.MaxClockSkew, NameFamily.AppIds);

        Witness = new HandleWitness(Registry, local, nodes, time, logs.CreateLogger<HandleWitness>());
        Statements = new WitnessGossip(Registry, logs.CreateLogger<WitnessGossip>(), NameFrames.AppIds);
        // Must come last, since it takes the witness and statement gossip built above.
        Claims = new HandleClaimGossip(Registry, Witness, Statements, logs.CreateLogger<HandleClaimGossip>(), NameFrames.AppIds);
    }

    public HandleRegistry Registry { get; }
    public HandleWitness Witness { get; }
    public WitnessGossip Statements { get; }
    public HandleClaimGossip Claims { get; }
}
