using System.Formats.Cbor;
using System.Security.Cryptography;

namespace Jaw.Core.Objects;

/// <summary>What an epoch's key unlocks.</summary>
public enum EpochKind
{
    /// <summary>The room's messages.</summary>
    Messages = 0,
    /// <summary>The whole state — re-wraps and the member list.</summary>
    State = 1,
}

/// <summary>
/// A 32-byte symmetric key with the epoch it opens.
/// </summary>
/// <remarks>
/// <para>Kind and Channel are additive: Channel is only set on a messages epoch of one
/// channel, and is empty for every other kind; when empty the 4-field encoding is used.</para>
/// </remarks>
public sealed record EpochKey(byte[] Id, ulong Index, byte[] Key,
    EpochKind Kind = EpochKind.Messages, string Channel = "")
{
    /// <summary>Epoch ids are 16 random bytes.</summary>
    public const int IdLength = 16;
    /// <summary>Keys are 32-byte symmetric keys; item keys are derived from them with HKDF.</summary>
    public const int KeyLength = 32;

    /// <summary>The longest channel id an epoch record carries.</summary>
    public const int MaxChannelIdLength = 16;

    /// <summary>A fresh key: random id and key at the given index.</summary>
    public static EpochKey Generate(ulong index, EpochKind kind = EpochKind.Messages,
        string channel = "")
        => new(RandomNumberGenerator.GetBytes(IdLength), index,
            RandomNumberGenerator.GetBytes(KeyLength), kind, channel);

    /// <summary>The id in hex.</summary>
    public string IdText => Convert.ToHexString(Id);

    /// <summary>True for a channel's messages epoch.</summary>
    public bool IsChannel => Kind == EpochKind.Messages && Channel.Length > 0;

    /// <summary>4 fields ([id, index, key, kind]), or 5 with the channel id appended — channel epochs only.</summary>
    public void Write(CborWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        // The array length must match exactly what follows: a channel adds the fifth field, so an
        // empty channel keeps the 4-field shape that records without channels already use.
        w.WriteStartArray(Channel.Length > 0 ? 5 : 4);
        w.WriteByteString(Id);
        w.WriteUInt64(Index);
        w.WriteByteString(Key);
        w.WriteUInt32((uint)Kind);
        if (Channel.Length > 0) w.WriteTextString(Channel);
        w.WriteEndArray();
    }

    /// <summary>A 4 or 5-field epoch; the shapes Write produces round-trip.</summary>
    public static EpochKey Read(CborReader r)
    {
        ArgumentNullException.ThrowIfNull(r);
        r.ReadStartArray();
        var epoch = new EpochKey(r.ReadByteString(), r.ReadUInt64(), r.ReadByteString(),
            (EpochKind)r.ReadUInt32());
        // A fifth field is read only when one is present, so 4-field records still decode with
        // Channel left empty.
        if (r.PeekState() != CborReaderState.EndArray) epoch = epoch with { Channel = r.ReadTextString() };
        r.ReadEndArray();
        // Checks run after the whole array is read, so a record with a bad length, an undefined
        // kind, an over-long channel or a channel on a non-messages kind is rejected here rather
        // than used.
        if (epoch.Id.Length != IdLength || epoch.Key.Length != KeyLength
            || !Enum.IsDefined(epoch.Kind) || epoch.Channel.Length > MaxChannelIdLength
            || (epoch.Channel.Length > 0 && epoch.Kind != EpochKind.Messages))
            throw new FormatException("Bad epoch.");
        return epoch;
    }
}
