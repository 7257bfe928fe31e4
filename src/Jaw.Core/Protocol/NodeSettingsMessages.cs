/*
 * Converts node budget settings and a node status report to CBOR byte bodies and back. Both
 * records are written as fixed-length positional arrays with no field names, so Write and
 * ReadBudgets must list the Budgets fields in the same order, and Encode(Info) and DecodeInfo must
 * match likewise. Every decoder runs through Read, which reports parsing errors as
 * FormatException.
 */
using System.Formats.Cbor;

using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>
/// Wire format for the settings plane.
/// </summary>
public static class NodeSettingsMessages
{
    public static byte[] Encode(Budgets b)
    {
        ArgumentNullException.ThrowIfNull(b);
        var w = RecordEncoding.NewWriter();
        Write(w, b);
        return w.Encode();
    }

    public static Budgets DecodeBudgets(byte[] body) =>
        Read(body, ReadBudgets);

    public static byte[] Encode(Info info)
    {
        ArgumentNullException.ThrowIfNull(info);
        var w = RecordEncoding.NewWriter();
        // Seven items: two nested Budgets arrays, three byte counts, the account count and the
        // array of names; DecodeInfo reads them back in exactly this order.
        w.WriteStartArray(7);
        Write(w, info.Current);
        Write(w, info.Suggested);
        w.WriteInt64(info.FreeDiskBytes);
        w.WriteInt64(info.HistoryUsedBytes);
        w.WriteInt64(info.FilesUsedBytes);
        w.WriteInt32(info.LocalAccounts);
        w.WriteStartArray(info.Fixed.Count);
        foreach (var n in info.Fixed) w.WriteTextString(n);
        w.WriteEndArray();
        w.WriteEndArray();
        return w.Encode();
    }

    public static Info DecodeInfo(byte[] body) => Read(body, r =>
    {
        r.ReadStartArray();
        var current = ReadBudgets(r);
        var suggested = ReadBudgets(r);
        var disk = r.ReadInt64();
        var history = r.ReadInt64();
        var files = r.ReadInt64();
        var accounts = r.ReadInt32();
        var count = RecordEncoding.ReadArrayLength(r);
        // The cap of 16 is checked before the array is allocated, so a large declared count cannot
        // force a large allocation; this FormatException passes through Read as it is.
        if (count > 16) throw new FormatException("Too many names.");
        var names = new string[count];
        for (int i = 0; i < count; i++) names[i] = r.ReadTextString();
        r.ReadEndArray();
        r.ReadEndArray();
        return new Info(current, suggested, disk, history, files, accounts, names);
    });

    static void Write(CborWriter w, Budgets b)
    {
        // The layout is positional: the boolean sits fourth, between the user file budget and the
        // maximum file size.
        w.WriteStartArray(7);
        w.WriteInt64(b.HistoryBytes);
        w.WriteInt64(b.FileBytes);
        w.WriteInt64(b.UserFileBytes);
        w.WriteBoolean(b.ShareFilesEqually);
        w.WriteInt64(b.MaxFileBytes);
        w.WriteInt64(b.RemoteFileBytes);
        w.WriteInt64(b.StateBytesPerRoom);
        w.WriteEndArray();
    }

    static Budgets ReadBudgets(CborReader r)
    {
        r.ReadStartArray();
        // C# evaluates arguments left to right, so these reads consume the array in the order
        // Write emitted the fields.
        var b = new Budgets(
            r.ReadInt64(), r.ReadInt64(), r.ReadInt64(), r.ReadBoolean(),
            r.ReadInt64(), r.ReadInt64(), r.ReadInt64());
        r.ReadEndArray();
        return b;
    }

    static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
        try
        {
            return read(RecordEncoding.NewReader(body));
        }
        catch (Exception e) when (e is CborContentException or OverflowException
            or InvalidOperationException or ArgumentException)
        {
            // Only the four listed exception types are rewrapped, with the original kept as the
            // inner exception; any other exception escapes unchanged.
            throw new FormatException("Malformed node settings.", e);
        }
    }

    public sealed record Budgets(
        long HistoryBytes, long FileBytes, long UserFileBytes, bool ShareFilesEqually,
        long MaxFileBytes, long RemoteFileBytes, long StateBytesPerRoom);

    public sealed record Info(
        Budgets Current, Budgets Suggested,
        long FreeDiskBytes, long HistoryUsedBytes, long FilesUsedBytes,
        int LocalAccounts, IReadOnlyList<string> Fixed);
}
