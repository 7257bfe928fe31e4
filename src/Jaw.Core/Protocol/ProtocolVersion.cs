using System;
using System.Collections.Generic;
using System.Linq;

namespace Jaw.Core.Protocol;

/// <summary>
/// Jaw's versioning, two independent layers.
///
/// Protocol (<see cref="Supported"/>) is the wire format, negotiated in the
/// handshake to the highest version both ends speak.
///
/// Features (<see cref="NodeFeatures"/>) are independent optional
/// capabilities each node advertises right after the handshake.
/// </summary>
public static class ProtocolVersion
{
    /// <summary>The newest protocol version this build speaks.</summary>
    public const int Current = 1;

    /// <summary>The oldest protocol version this build still accepts.</summary>
    public const int Minimum = 1;

    /// <summary>Every protocol version this build speaks, oldest first.</summary>
    public static IReadOnlyList<int> Supported { get; } = Enumerable.Range(Minimum, (Current - Minimum) + 1).ToList();

    /// <summary>
    /// A plain-language line for a peer that advertised no version we speak,
    /// naming which side is out of date.
    /// </summary>
    public static string Mismatch(
        IReadOnlyCollection<int> ours,
        IReadOnlyCollection<int> theirs,
        bool weAreClient)
    {
        // Null inputs throw, but an empty list on either side is allowed and falls through to the
        // "update" wording below.
        ArgumentNullException.ThrowIfNull(ours);
        ArgumentNullException.ThrowIfNull(theirs);
        // The peer is only called older when its newest version is below our oldest; with
        // Supported of [1], a peer offering [0] lands here.
        if (theirs.Count > 0 && ours.Count > 0 && theirs.Max() < ours.Min())
        {
            return weAreClient
                ? "This node runs an older version of Jaw than this app supports. Try another node, or ask its operator to update."
                : "The other side runs an older, unsupported version of Jaw.";
        }
        // Reached for an empty list or overlapping ranges as well as a newer peer, so this wording
        // is the fallback, not a proof the peer is newer.
        return weAreClient
            ? "This app is out of date for this node. Please update Jaw."
            : "The other side runs a newer version of Jaw that this one can't talk to. Please update.";
    }
}
