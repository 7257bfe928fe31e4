using Jaw.Core.Crypto;
using System.Formats.Cbor;

namespace Jaw.Core.Forwarding;

/// <summary>
/// The answer to a forwarded request, sealed with <see cref="SealedBox"/> under its own info
/// label so a reply can never open as anything else.
///
/// Sealed to an ephemeral key carried in the operation: the reply has to travel back through
/// the forwarders, and a relay that could open it would learn what it carried.
/// </summary>
public static class ForwardReply
{
    /// <summary>
    /// Changing this label leaves older replies unopenable, and it is what keeps a reply from
    /// opening under any other label.
    /// </summary>
    public const string Info = "jaw/forward-reply/v1";

    /// <summary>Seal the reply content.</summary>
    public static byte[] Seal(byte[] replyKey, byte[] content)
    {
        ArgumentNullException.ThrowIfNull(replyKey);
        ArgumentNullException.ThrowIfNull(content);
        return SealedBox.Seal(replyKey, content, Info);
    }

    /// <summary>
    /// Passes no associated data, so Seal and TryOpen agree only while Seal passes none as well.
    /// </summary>
    public static bool TryOpen(EncryptionKeyPair replyKey, ReadOnlySpan<byte> sealedReply,
                               out byte[] content)
    {
        ArgumentNullException.ThrowIfNull(replyKey);
        return SealedBox.TryOpen(replyKey, sealedReply, Info, default, out content);
    }

    /// <summary>
    /// The answer itself, encoded: the operation kind and the parts the exit node produced.
    /// </summary>
    public static byte[] Content(ForwardKind kind, IReadOnlyList<byte[]> parts)
    {
        ArgumentNullException.ThrowIfNull(parts);
        // Canonical mode means a given kind and set of parts always encode to the same bytes.
        var writer = new CborWriter(CborConformanceMode.Canonical);
        writer.WriteStartArray(2);
        writer.WriteUInt32((uint)kind);
        writer.WriteStartArray(parts.Count);
        foreach (var part in parts)
            writer.WriteByteString(part);
        writer.WriteEndArray();
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>
    /// Returns null when the content is not what it claims to be.
    /// </summary>
    public static (ForwardKind Kind, List<byte[]> Parts)? ReadContent(byte[] content)
    {
        ArgumentNullException.ThrowIfNull(content);
        try
        {
            // Canonical reading with a single root value refuses trailing bytes and non-canonical
            // encodings, and both end in null.
            var reader = new CborReader(content, CborConformanceMode.Canonical, allowMultipleRootLevelValues: false);
            reader.ReadStartArray();
            var kind = (ForwardKind)reader.ReadUInt32();
            var parts = new List<byte[]>();
            // An indefinite-length array reports no count and is read as zero parts.
            var count = reader.ReadStartArray() ?? 0;
            // The sender chose this count, so the loop caps how many parts are read.
            const int MaxParts = 1024;
            for (var i = 0; i < count && i < MaxParts; i++)
                parts.Add(reader.ReadByteString());
            // When the declared count is above MaxParts the leftover parts are still unread here,
            // so this call throws and the whole content comes back as null.
            reader.ReadEndArray();
            reader.ReadEndArray();
            return (kind, parts);
        }
        catch (Exception exception) when (exception is CborContentException
                                                      or InvalidOperationException
                                                      or OverflowException)
        {
            return null;
        }
    }
}
