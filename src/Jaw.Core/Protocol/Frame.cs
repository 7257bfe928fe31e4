using System.Formats.Cbor;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// One WebSocket message between a client and its node, or between two nodes: canonical CBOR
/// [type, requestId, body]. A reply carries the request's id; a push carries 0.
/// </summary>
public sealed record Frame
{
    public Frame(FrameType type, uint requestId = 0, byte[]? body = null)
    {
        Type = type;
        RequestId = requestId;
        Body = body ?? [];
    }

    public FrameType Type { get; init; }
    public uint RequestId { get; init; }
    public byte[] Body { get; init; }

    public byte[] Encode()
    {
        var writer = RecordEncoding.NewWriter();
        writer.WriteStartArray(3);
        writer.WriteUInt32((uint)Type);
        writer.WriteUInt32(RequestId);
        writer.WriteByteString(Body);
        writer.WriteEndArray();
        return writer.Encode();
    }

    /// <summary>Reads one frame; FormatException on anything but exactly one well-formed frame.</summary>
    public static Frame Decode(ReadOnlyMemory<byte> data)
    {
        try
        {
            var reader = RecordEncoding.NewReader(data);
            if (RecordEncoding.ReadArrayLength(reader) != 3) throw new FormatException("A frame has three fields.");
            var frame = new Frame((FrameType)reader.ReadUInt32(), reader.ReadUInt32(), reader.ReadByteString());
            reader.ReadEndArray();
            if (reader.BytesRemaining != 0) throw new FormatException("Bytes after the frame.");
            return frame;
        }
        catch (Exception e) when (e is CborContentException or InvalidOperationException or OverflowException)
        {
            throw new FormatException("Malformed frame.", e);
        }
    }
}
