/*
 * Chooses which nodes should host a sealed object. The object's point is SHA-256 over the domain
 * label followed by the id bytes. Nodes are sorted by bytewise XOR distance from that point. The
 * first node seen in each network group is picked ahead of the rest, and the remaining nodes fill
 * in by distance, up to count.
 */
using System.Security.Cryptography;
using System.Text;
using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Core.Objects;

public static class ObjectPlacement
{
    public const string Domain = "jaw/room-host/v1";
    public const int Target = 5;
    public const int Minimum = 3;

    public static byte[] PointOf(SealedObjectId id)
    {
        ArgumentNullException.ThrowIfNull(id);
        var domain = System.Text.Encoding.UTF8.GetBytes(Domain);
        var input = new byte[domain.Length + id.Bytes.Length];
        domain.CopyTo(input.AsSpan(0, domain.Length));
        id.Bytes.CopyTo(input.AsSpan(domain.Length));
        return SHA256.HashData(input);
    }

    public static IReadOnlyList<NodeId> CandidatesFor(SealedObjectId id,
        IEnumerable<NodeRecord> nodes, int count = Target)
        => CandidatesFor(PointOf(id), nodes, count);

    public static IReadOnlyList<NodeId> CandidatesFor(byte[] point,
        IEnumerable<NodeRecord> nodes, int count = Target)
    {
        ArgumentNullException.ThrowIfNull(point); ArgumentNullException.ThrowIfNull(nodes);
        // Duplicate records keep the first one per id. A node's group comes from its first
        // endpoint that yields one. Nodes with no group are never dropped by the group check.
        var ranked = nodes.GroupBy(n => n.Id).Select(g => g.First())
            .Select(n => (Node: n, Distance: Distance(point, n.Id),
                Group: n.Endpoints.Select(NetworkGroup.For).FirstOrDefault(g => g is not null)))
            .OrderBy(x => x.Distance, Comparer<byte[]>.Create((a, b) => a.AsSpan().SequenceCompareTo(b))).ToList();
        var picked = new List<NodeId>();
        var groups = new HashSet<string>(StringComparer.Ordinal);
        foreach (var item in ranked.Where(x => x.Group is null || groups.Add(x.Group))) picked.Add(item.Node.Id);
        // A small private network has fewer diverse groups than hosts. Prefer
        // diversity, then fill the remainder by pure XOR distance.
        picked.AddRange(ranked.Select(x => x.Node.Id).Where(n => !picked.Contains(n)));
        var result = new List<NodeId>();
        result.AddRange(picked.Take(count));
        return result.AsReadOnly();
    }

    private static byte[] Distance(byte[] point, NodeId node)
    {
        var nodeBytes = node.Key.Bytes;
        var distance = new byte[point.Length];
        // Key bytes past the end of the node key count as zero, so the distance always has the
        // point's length. For example, point byte 0x0F against key byte 0x05 gives 0x0A.
        for (var i = 0; i < distance.Length; i++) distance[i] = (byte)(point[i] ^ (i < nodeBytes.Length ? nodeBytes[i] : 0));
        return distance;
    }
}
