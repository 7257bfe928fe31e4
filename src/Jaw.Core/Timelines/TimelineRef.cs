using System.Buffers.Binary;
using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Core.Timelines;

// A timeline entry: small signed notes in a user's local feed. Everything here is bytes.

// What an entry is about: an author and that entry's random id.
public sealed record TimelineRef(UserId Author, byte[] Id)
{
    /// <summary>
    /// Ids compare by content rather than by array reference, so two decodes of the same entry are
    /// equal.
    /// </summary>
    public bool Equals(TimelineRef? other)
        => other is not null && Author == other.Author && Id.AsSpan().SequenceEqual(other.Id);

    public override int GetHashCode()
        => HashCode.Combine(Author, BinaryPrimitives.ReadInt64LittleEndian(Id));

    public override string ToString() => $"{Author}/{Convert.ToHexString(Id).ToLowerInvariant()}";

    /// <summary>
    /// Two-element array of author key bytes then id. ReadOptional expects exactly this layout.
    /// </summary>
    internal void Write(CborWriter w)
    {
        w.WriteStartArray(2);
        w.WriteByteString(Author.Key.Bytes);
        w.WriteByteString(Id);
        w.WriteEndArray();
    }

    internal static TimelineRef? ReadOptional(CborReader r)
    {
        // A CBOR null means no reference. WriteOptional in TimelineEntry writes it.
        if (r.PeekState() == CborReaderState.Null) { r.ReadNull(); return null; }
        if (Records.RecordEncoding.ReadArrayLength(r) != 2) throw new FormatException("Bad post reference.");
        var author = new UserId(new PublicKey(r.ReadByteString()));
        var id = r.ReadByteString();
        r.ReadEndArray();
        // Only 16-byte ids are accepted, the same as TimelineEntry.IdLength.
        if (id.Length != TimelineEntry.IdLength) throw new FormatException("Bad post id.");
        return new TimelineRef(author, id);
    }
}
