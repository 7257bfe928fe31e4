/*
 * Validates per-device mailbox limits and converts them to and from canonical CBOR arrays, either
 * alone or inside a per-device snapshot. Limits travel as a three-element array of item count,
 * byte count and retention in whole seconds. Info puts two of those, the mailbox count, the bytes
 * used and a list of setting names into a five-element array. Every decoder runs through Read,
 * which rejects trailing bytes and turns reader errors into FormatException.
 */
using System.Formats.Cbor;
using Jaw.Core.Records;

namespace Jaw.Core.Protocol;

/// <summary>Runtime mailbox limits and one authenticated device's visibility.</summary>
public static class MailboxSettingsMessages
  {
  public const int
    MinItems = 10,
    MaxItems = 100_000;
  public const long
    MinBytes = 64 * 1024L,
    MaxBytes = 256 * 1024 * 1024L;

  public static readonly TimeSpan
    MinRetention = TimeSpan.FromHours(1),
    MaxRetention = TimeSpan.FromDays(365);

  public const string
    ItemsName = "ItemsPerDevice",
    BytesName = "BytesPerDevice",
    RetentionName = "Retention";
  /// <summary>
  /// Only these names may appear in a decoded Fixed list, so that list holds at most three entries.
  /// </summary>
  static readonly string[]
    Names = [ItemsName, BytesName, RetentionName];

  /// <summary>Editable limits in canonical SI units.</summary>
  public sealed record Limits(int ItemsPerDevice, long BytesPerDevice, TimeSpan Retention)
    {
    /// <summary>
    /// Returns the message for the first field out of range, or null when all fields pass; with
    /// these constants the byte message reads 64 KB-256 MB.
    /// </summary>
    public string? Problem()
      {
      var items = ItemsPerDevice;
      if (items < MinItems || items > MaxItems)
        return $"Items per device must be {MinItems}-{MaxItems:N0}.";
      var bytes = BytesPerDevice;
      if (bytes < MinBytes || bytes > MaxBytes)
        return $"Space per device must be {MinBytes / 1024} KB-{MaxBytes / 1048576} MB.";
      return Retention < MinRetention || Retention > MaxRetention
        ? $"Keep items between 1 hour and 365 days."
        : null;
      }
    }

  /// <summary>Snapshot for the requesting authenticated device.</summary>
  public sealed record Info(
    Limits Current, Limits Default, int Mailboxes, long BytesUsed,
    IReadOnlyList<string> Fixed);

  public static byte[] Encode(Limits limits)
    {
    ArgumentNullException.ThrowIfNull(limits);
    var writer = RecordEncoding.NewWriter();
    Write(writer, limits);
    return writer.Encode();
    }
  public static Limits DecodeLimits(byte[] body) => Read(body, ReadLimits);

  public static byte[] Encode(Info info)
    {
    ArgumentNullException.ThrowIfNull(info);
    var writer = RecordEncoding.NewWriter();
    // Field order here must match the read order in DecodeInfo exactly.
    writer.WriteStartArray(5);
    Write(writer, info.Current);
    Write(writer, info.Default);
    writer.WriteInt32(info.Mailboxes);
    writer.WriteInt64(info.BytesUsed);
    writer.WriteStartArray(info.Fixed.Count);
    foreach (var name in info.Fixed)
      writer.WriteTextString(name);
    writer.WriteEndArray();
    writer.WriteEndArray();
    return writer.Encode();
    }
  public static Info DecodeInfo(byte[] body) => Read(body, reader =>
    {
    if (RecordEncoding.ReadArrayLength(reader) != 5)
      throw new FormatException("Bad mailbox settings.");
    var current = ReadLimits(reader);
    var defaults = ReadLimits(reader);
    var mailboxes = reader.ReadInt32();
    var used = reader.ReadInt64();
    int count = RecordEncoding.ReadArrayLength(reader);
    // Checking the count before allocating keeps the list capacity at three or below.
    if (count > Names.Length
      || mailboxes < 0 || used < 0L)
      throw new FormatException("Bad mailbox settings.");
    var fixedNames = new List<string>(count);
    for (int i = 0; i < count; i++)
      {
      var name = reader.ReadTextString();
      if (!Names.Contains(name, StringComparer.Ordinal))
        throw new FormatException("Unknown mailbox setting.");
      fixedNames.Add(name);
      }
    reader.ReadEndArray();
    reader.ReadEndArray();
    return new Info(current, defaults, mailboxes, used, fixedNames);
    });

  static void Write(CborWriter w, Limits limits)
    {
    w.WriteStartArray(3);
    w.WriteInt32(limits.ItemsPerDevice);
    w.WriteInt64(limits.BytesPerDevice);
    // The cast truncates toward zero, so a retention of 90.5 seconds is written as 90.
    w.WriteInt64((long)limits.Retention.TotalSeconds);
    w.WriteEndArray();
    }
  static Limits ReadLimits(CborReader r)
    {
    if (RecordEncoding.ReadArrayLength(r) != 3)
      throw new FormatException("Bad mailbox limits.");
    var items = r.ReadInt32();
    var bytes = r.ReadInt64();
    var seconds = r.ReadInt64();
    r.ReadEndArray();
    // Only the sign and a 36,500-day ceiling are checked here, which keeps TimeSpan.FromSeconds in
    // range; the narrower Min and Max bounds are left to Problem, so decoded limits can still fail
    // it.
    return items < 0 || bytes < 0 || seconds < 0
      || seconds > (long)TimeSpan.FromDays(36_500).TotalSeconds
      ? throw new FormatException("Bad mailbox limits.")
      : new Limits(items, bytes, TimeSpan.FromSeconds(seconds));
    }
  static T Read<T>(byte[] body, Func<CborReader, T> read)
    {
    ArgumentNullException.ThrowIfNull(body);
    try
      {
      // Canonical mode makes the reader reject input that is not in canonical CBOR form.
      var reader = new CborReader(body, CborConformanceMode.Canonical);
      var value = read(reader);
      if (reader.BytesRemaining != 0)
        throw new FormatException("Trailing bytes.");
      return value;
      }
    catch (Exception ex) when (ex is CborContentException
      or InvalidOperationException or ArgumentException or OverflowException)
      {
      // A FormatException thrown by read itself passes through unwrapped, since the filter does
      // not match it.
      throw new FormatException("Malformed mailbox settings.", ex);
      }
    }
  }
