using System.Formats.Cbor;
using System.Security.Cryptography;
using Jaw.Core.Records;

namespace Jaw.Core.Rooms;

/// <summary>An epoch key: a random AEAD key the room shares once per epoch. Every member who can hold one
/// decrypts that epoch's messages, which is what makes one per room (or per channel) plus one per removal
/// enough, and keeps a year of history readable with however many epochs it took to get there.</summary>
/// <remarks><para>The id is random rather than a counter so two members who rotate at the same moment don't
/// collide on it; the index still orders them for display, and "the latest wins" when two race.</para>
/// <para>A <see cref="EpochKind.Messages"/> epoch is the room's. One named for a channel reads that
/// channel's postings instead, and only someone who holds it can read or post in that channel: the records
/// are sealed with it, so the routing around them stays public and the content does not.</para></remarks>
public sealed record EpochKey(
    byte[] Id,
    ulong Index,
    byte[] Key,
    EpochKind Kind = EpochKind.Messages,
    string Channel = "")
{
    public const int IdLength = 16;
    public const int KeyLength = 32;

    public static EpochKey Generate(ulong index, EpochKind kind = EpochKind.Messages, string channel = "") =>
        new(RandomNumberGenerator.GetBytes(IdLength), index, RandomNumberGenerator.GetBytes(KeyLength), kind, channel);

    /// <summary>The id has no text form of its own, so anywhere a label beats opaque hex this is the one to
    /// use.</summary>
    public string IdText => Convert.ToHexString(Id);

    /// <summary>True when this epoch reads one channel's postings rather than the room's messages.</summary>
    public bool IsChannel => Kind == EpochKind.Messages && Channel.Length > 0;

    public void Write(CborWriter w)
    {
        ArgumentNullException.ThrowIfNull(w);
        // A fifth field is written only when there's a channel, so a room epoch keeps the
        // four-field shape Read accepts without a name.
        w.WriteStartArray(Channel.Length > 0 ? 5 : 4);
        w.WriteByteString(Id);
        w.WriteUInt64(Index);
        w.WriteByteString(Key);
        w.WriteUInt32((uint)Kind);
        if (Channel.Length > 0)
        {
            w.WriteTextString(Channel);
        }
        w.WriteEndArray();
    }

    /// <summary>An epoch that doesn't carry 16-byte ids and a 32-byte key is malformed, and so is a channel
    /// name on anything that isn't a messages epoch: one arriving that way is refused rather than used
    /// later.</summary>
    public static EpochKey Read(CborReader r)
    {
        ArgumentNullException.ThrowIfNull(r);
        r.ReadStartArray();
        // Arguments are evaluated left to right, which is the wire order: id, index, key, kind.
        var epoch = new EpochKey(r.ReadByteString(), r.ReadUInt64(), r.ReadByteString(), (EpochKind)r.ReadUInt32());
        // An optional trailing channel name is present exactly when the array hasn't ended yet.
        if (r.PeekState() != CborReaderState.EndArray)
        {
            epoch = epoch with { Channel = r.ReadTextString() };
        }
        r.ReadEndArray();
        // Checked after the whole array is read, so a bad epoch is refused without leaving the
        // reader mid-array. The channel length is capped at 16 UTF-16 chars.
        var ok = epoch.Id.Length == IdLength && epoch.Key.Length == KeyLength &&
                 Enum.IsDefined(epoch.Kind) && epoch.Channel.Length <= IdLength &&
                 (epoch.Channel.Length == 0 || epoch.Kind == EpochKind.Messages);
        return ok ? epoch : throw new FormatException("Bad epoch.");
    }
}
