using System.Formats.Cbor;
using Jaw.Core.Identity;
using Jaw.Core.Objects;

namespace Jaw.Core.Records;

/// <summary>
/// Addresses of nodes a client can start from, with a creation
/// time so a client can prefer a fresh list. Each entry is a signed node record, so the
/// list doesn't need to be signed (any client can parse), which is what lets a
/// bootstrap server be a static file anywhere. From profile/04-discovery.md.
/// </summary>
public sealed record BootstrapList(
    DateTimeOffset CreatedAt,
    IReadOnlyList<NodeRecord> Nodes)
{
    /// <summary>The domain tag a bootstrap list opens with.</summary>
    public const string Domain = "jaw/bootstrap/v1";

    /// <summary>The most nodes a list may hold.</summary>
    public const int MaxNodes = 1000;

    /// <summary>The well-known bootstrap file name a node serves.</summary>
    public const string FileName = "bootstrap.jaw";

    public byte[] Encode()
    {
        // Encode enforces the same cap as Decode, so a list this code writes can always be read
        // back.
        if (Nodes.Count > MaxNodes)
            throw new InvalidOperationException($"A bootstrap list holds at most {MaxNodes} nodes.");
        CborWriter writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteTextString(Domain);
        // Whole seconds only, so sub-second precision is lost on a round trip.
        writer.WriteInt64(CreatedAt.ToUnixTimeSeconds());
        writer.WriteStartArray(Nodes.Count);
        foreach (NodeRecord node in Nodes)
            writer.WriteByteString(node.Encode());
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    public static BootstrapList Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            CborReader reader = RecordEncoding.NewReader(data);
            reader.ReadStartArray();
            if (reader.ReadTextString() != Domain)
                throw new FormatException("Not a Jaw bootstrap list.");
            DateTimeOffset createdAt = DateTimeOffset.FromUnixTimeSeconds(reader.ReadInt64());
            // The count is checked before the list is allocated, so a huge declared length can't
            // force a large allocation.
            int n = RecordEncoding.ReadArrayLength(reader);
            if (n > MaxNodes)
                throw new FormatException("Too many nodes in bootstrap list.");
            var nodes = new List<NodeRecord>(n);
            var seen = new HashSet<NodeId>();
            for (int i = 0; i < n; i++)
            {
                byte[] nodeBytes = reader.ReadByteString();
                try
                {
                    NodeRecord record = NodeRecord.Decode(nodeBytes);
                    // Entries with bad signatures and repeated node ids are skipped quietly. The
                    // first valid record for an id wins, and later ones are dropped.
                    if (record.VerifySignature() && seen.Add(record.Id))
                        nodes.Add(record);
                }
                catch (FormatException)
                {
                    // A bad or invalid entry is dropped, not the whole list.
                }
            }
            // The outer array is closed too, so trailing items after the nodes make the whole list
            // malformed.
            reader.ReadEndArray();
            reader.ReadEndArray();
            return new BootstrapList(createdAt, nodes);
        }
        catch (Exception ex) when (ex is CborContentException or OverflowException or InvalidOperationException
            or ArgumentException)
        {
            throw new FormatException("Malformed bootstrap list.", ex);
        }
    }
}
