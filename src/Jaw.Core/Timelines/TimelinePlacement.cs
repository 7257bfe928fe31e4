using System.Security.Cryptography;
using System.Text;

namespace Jaw.Core.Timelines;

/// <summary>
/// The stable placement key of a person's timeline — <c>SHA-256("jaw/timeline-host/v1" ‖ author-id
/// bytes)</c>, the same construction as <c>TimelineManifest.PointOf</c>, under the gossip's own
/// context (so a post's and a like's host rings coincide exactly: same point, same <see cref="Target"/>
/// nodes). Independent of both <c>ProfileReplica.PlacementKey</c> (profile blobs,
/// <c>jaw/put/v1</c>, 20 copies) and <c>TimelineManifest.PointOf</c> (the roster record) — a
/// post's gossip-host ring is its own, and only that one. One shared derivation for
/// <c>JawNode.PublishTimelinePostAsync</c> (which store the post's ring hosts), response
/// validation (<c>JawNode.ShareTimelineFeedAsync</c>'s
/// <c>e.Sender.Bytes.SequenceEqual(candidate.ToByteArray())</c>), and host recomputation (see
/// <see cref="CandidatesFor"/>) — and shared with likes, which ride the same channel and ring.
/// </summary>
public static class TimelinePlacement
{
    /// <summary>Domain tag the gossip host ring hashes against.</summary>
    public const string Domain = "jaw/timeline-host/v1";

    /// <summary>How many gossip hosts a post — and a like of it — lives on (same size as a manifest's holder ring).</summary>
    public const int Target = 5;

    /// <summary>The 32-byte host-ring point of <paramref name="author"/>'s <i>timeline</i> (posts and likes alike).</summary>
    public static byte[] PointOf(Jaw.Core.Identity.UserId author)
    {
        ArgumentNullException.ThrowIfNull(author);
        // Prefixing the domain tag keeps this point apart from other hashes of the same author
        // key; for example, a 20-byte tag plus a 32-byte key hashes 52 input bytes.
        var context = System.Text.Encoding.UTF8.GetBytes(Domain);
        ReadOnlySpan<byte> key = author.Key.Bytes;
        var input = new byte[context.Length + key.Length];
        context.CopyTo(input, 0);
        key.CopyTo(input.AsSpan(context.Length));
        // The result depends only on the author, so every node computes the same five hosts with
        // no coordination.
        return SHA256.HashData(input);
    }

    /// <summary>
    /// The <paramref name="count"/> nodes nearest <paramref name="author"/>'s timeline host point —
    /// the same Kademlia-XOR xor-metric ordering as <c>TimelineManifest.CandidatesFor</c>/
    /// <c>ProfileReplica.PlacementCandidatesFor</c>/<see cref="Jaw.Core.Objects.ObjectPlacement.CandidatesFor"/>,
    /// under <see cref="Domain"/>'s own host point. The gossip sender's host check
    /// (<see cref="Jaw.Core.Timelines.TimelinePost.Author"/>'s timeline → this exact set) and the
    /// responder's (<c>JawNode.ShareTimelineFeedAsync</c>: "I, the responder, am itself one of
    /// these five nearest") both recompute from here, so the two ends agree without any on-wire
    /// carrier node.
    /// </summary>
    public static IReadOnlyList<Jaw.Core.Identity.NodeId> CandidatesFor(
        Jaw.Core.Identity.UserId author, IEnumerable<Jaw.Core.Records.NodeRecord> nodes, int count = Target)
        => Jaw.Core.Objects.ObjectPlacement.CandidatesFor(PointOf(author), nodes, count);
}
