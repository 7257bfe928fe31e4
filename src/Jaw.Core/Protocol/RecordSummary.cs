using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>A summary of held records as <c>(author, sequence)</c> pairs.</summary>
/// <remarks>
/// One envelope body holds at most <see cref="MaxEntries"/> entries, so a large store
/// spans several summaries (<see cref="Chunk"/>).
/// </remarks>
public sealed record RecordSummary(IReadOnlyList<KeyValuePair<PublicKey, ulong>> Entries, bool WantReply)
{
    /// <summary>The most entries any one summary may hold.</summary>
    public const int MaxEntries = 16384;

    /// <summary>Encode to the CBOR body <c>[WantReply, [[author, sequence], …]]</c>.</summary>
    public byte[] Encode()
    {
        // Decode rejects more than MaxEntries entries, so encoding more would produce a body that
        // peers refuse.
        if (Entries.Count > MaxEntries)
            throw new InvalidOperationException($"A summary holds at most {MaxEntries} entries; split it.");

        // Canonical mode matches the mode Decode reads with, so Decode accepts what Encode writes.
        CborWriter writer = new(CborConformanceMode.Canonical);
        writer.WriteStartArray(2);
        writer.WriteBoolean(WantReply);
        writer.WriteStartArray(Entries.Count);
        foreach ((PublicKey author, ulong sequence) in Entries)
        {
            writer.WriteStartArray(2);
            writer.WriteByteString(author.Bytes);
            writer.WriteUInt64(sequence);
            writer.WriteEndArray();
        }
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>Parse a summary body, rejecting anything malformed or over-sized.</summary>
    public static RecordSummary Decode(byte[] body)
    {
        try
        {
            CborReader reader = new(body, CborConformanceMode.Canonical, allowMultipleRootLevelValues: false);
            reader.ReadStartArray();
            bool wantReply = reader.ReadBoolean();
            int count = RecordEncoding.ReadArrayLength(reader);
            // The count is checked before the array is allocated, so a declared length larger than
            // the limit cannot force a large allocation.
            if (count > MaxEntries)
                throw new FormatException("Too many summary entries.");

            KeyValuePair<PublicKey, ulong>[] entries = new KeyValuePair<PublicKey, ulong>[count];
            for (int i = 0; i < count; i++)
            {
                reader.ReadStartArray();
                PublicKey author = new(reader.ReadByteString());
                ulong sequence = reader.ReadUInt64();
                reader.ReadEndArray();
                entries[i] = new KeyValuePair<PublicKey, ulong>(author, sequence);
            }
            // The outer two arrays must both close, and the single-root reader rejects any
            // trailing bytes after them.
            reader.ReadEndArray();
            reader.ReadEndArray();
            return new RecordSummary(entries, wantReply);
        }
        catch (Exception ex) when (
            ex is CborContentException or OverflowException or InvalidOperationException or ArgumentException)
        {
            // Every failure the reader or PublicKey construction raises here reaches the caller as
            // one FormatException, with the cause kept as the inner exception.
            throw new FormatException("Malformed record summary.", ex);
        }
    }

    /// <summary>
    /// Summarise <paramref name="entries"/> as one or more summaries, each holding at most
    /// <see cref="MaxEntries"/> pairs and each carrying <paramref name="wantReply"/>.
    /// An empty list yields a single empty summary.
    /// </summary>
    public static IEnumerable<RecordSummary> Chunk(
        IEnumerable<KeyValuePair<PublicKey, ulong>> entries,
        bool wantReply)
    {
        // Enumerable.Chunk yields nothing for an empty input, so DefaultIfEmpty supplies one empty
        // summary and the peer still receives the WantReply flag. For example, 40000 entries
        // become summaries of 16384, 16384 and 7232.
        return entries
            .Chunk(MaxEntries)
            .Select(chunk => new RecordSummary(chunk, wantReply))
            .DefaultIfEmpty(new RecordSummary(Array.Empty<KeyValuePair<PublicKey, ulong>>(), wantReply));
    }
}
