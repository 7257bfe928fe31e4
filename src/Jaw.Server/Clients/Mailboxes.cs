using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Protocol;
using Jaw.Server.Persistence;

namespace Jaw.Server.Clients;

/// <summary>
/// What waits here for the devices of the accounts at home on this node: one mailbox per device key, its items in the
/// order they came, each with an id of its own that only grows, until the device acknowledges it or it is older than
/// <see cref="MailboxOptions.Retention"/>. A mailbox at <see cref="MailboxOptions.MaxItemsPerDevice"/> items or
/// <see cref="MailboxOptions.MaxBytesPerDevice"/> bytes takes nothing more. Each mailbox is a file in the state folder,
/// rewritten when it changes, so what waits survives a restart.
/// </summary>
public sealed partial class Mailboxes
{
    private readonly MailboxOptions _options;
    private readonly string _folder;
    private readonly TimeProvider _time;
    private readonly ILogger<Mailboxes> _logger;
    private readonly Lock _lock = new();
    private readonly Dictionary<PublicKey, Mailbox> _boxes = new();

    /// <summary>One device's mailbox: the next id to give, and the items held, oldest first.</summary>
    private sealed class Mailbox
    {
        public ulong NextId { get; set; } = 1;
        public List<(ulong Id, byte[] Data, long Arrived)> Items { get; } = [];
        public long Bytes => Items.Sum(i => (long)i.Data.Length);
    }

    public Mailboxes(MailboxOptions options, NodeDataPaths paths, TimeProvider time, ILogger<Mailboxes> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _options = options;
        _folder = Path.Combine(paths.StateDirectory, "mailboxes");
        _time = time;
        _logger = logger;
        Load();
    }

    /// <summary>An item was taken into a device's mailbox (raised outside the lock).</summary>
    public event Action<PublicKey, MailboxMessages.Item>? Arrived;

    private string PathFor(PublicKey device) =>
        Path.Combine(_folder, Convert.ToHexString(device.Bytes).ToLowerInvariant() + ".state");

    /// <summary>How many devices have something waiting, and how many bytes wait for them all.</summary>
    public (int Devices, long Bytes) Usage()
    {
        lock (_lock)
        {
            var held = _boxes.Values.Where(b => b.Items.Count > 0).ToList();
            return (held.Count, held.Sum(b => b.Bytes));
        }
    }

    /// <summary>Puts an item in a device's mailbox; false when the mailbox is full.</summary>
    public bool TryPut(PublicKey device, byte[] data)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(data);
        MailboxMessages.Item item;
        lock (_lock)
        {
            if (!_boxes.TryGetValue(device, out var box))
                _boxes[device] = box = new Mailbox();
            Expire(device, box);
            if (box.Items.Count >= _options.MaxItemsPerDevice || box.Bytes + data.Length > _options.MaxBytesPerDevice)
                return false;
            item = new MailboxMessages.Item(box.NextId++, data);
            box.Items.Add((item.Id, data, _time.GetUtcNow().ToUnixTimeMilliseconds()));
            Save(device, box);
        }
        Arrived?.Invoke(device, item);
        return true;
    }

    /// <summary>The oldest items waiting for a device, at most <paramref name="max"/>; they stay until acknowledged.</summary>
    public IReadOnlyList<MailboxMessages.Item> Fetch(PublicKey device, int max)
    {
        ArgumentNullException.ThrowIfNull(device);
        lock (_lock)
        {
            if (!_boxes.TryGetValue(device, out var box)) return [];
            if (Expire(device, box)) Save(device, box);
            return [.. box.Items.Take(max).Select(i => new MailboxMessages.Item(i.Id, i.Data))];
        }
    }

    /// <summary>Takes the acknowledged items out of a device's mailbox; how many were there.</summary>
    public int Ack(PublicKey device, IReadOnlyCollection<ulong> ids)
    {
        ArgumentNullException.ThrowIfNull(device);
        ArgumentNullException.ThrowIfNull(ids);
        lock (_lock)
        {
            if (!_boxes.TryGetValue(device, out var box)) return 0;
            var removed = box.Items.RemoveAll(i => ids.Contains(i.Id));
            if (removed > 0) Save(device, box);
            return removed;
        }
    }

    /// <summary>Drops the items older than the retention; the caller holds the lock and saves on true.</summary>
    private bool Expire(PublicKey device, Mailbox box)
    {
        var before = _time.GetUtcNow().ToUnixTimeMilliseconds() - (long)_options.Retention.TotalMilliseconds;
        var expired = box.Items.RemoveAll(i => i.Arrived < before);
        if (expired > 0) LogExpired(expired);
        return expired > 0;
    }

    /// <summary>Writes a device's mailbox: [next id, [[id, data, arrived]...]]; the caller holds the lock.</summary>
    private void Save(PublicKey device, Mailbox box)
    {
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(2);
        w.WriteUInt64(box.NextId);
        w.WriteStartArray(box.Items.Count);
        foreach (var (id, data, arrived) in box.Items)
        {
            w.WriteStartArray(3);
            w.WriteUInt64(id);
            w.WriteByteString(data);
            w.WriteInt64(arrived);
            w.WriteEndArray();
        }
        w.WriteEndArray();
        w.WriteEndArray();
        try
        {
            SecretFile.EnsureDirectory(_folder);
            StateFile.Write(PathFor(device), w.Encode());
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException)
        {
            LogUnsaved(bad.Message);
        }
    }

    private void Load()
    {
        if (!Directory.Exists(_folder)) return;
        foreach (var file in Directory.EnumerateFiles(_folder, "*.state"))
        {
            try
            {
                var device = new PublicKey(Convert.FromHexString(Path.GetFileNameWithoutExtension(file)));
                var r = new CborReader(File.ReadAllBytes(file), CborConformanceMode.Canonical);
                r.ReadStartArray();
                var box = new Mailbox { NextId = r.ReadUInt64() };
                for (var n = r.ReadStartArray() ?? throw new FormatException("Indefinite array."); n > 0; n--)
                {
                    r.ReadStartArray();
                    box.Items.Add((r.ReadUInt64(), r.ReadByteString(), r.ReadInt64()));
                    r.ReadEndArray();
                }
                r.ReadEndArray();
                r.ReadEndArray();
                _boxes[device] = box;
            }
            catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or CborContentException
                                            or InvalidOperationException or FormatException or ArgumentException)
            {
                LogUnreadable(Path.GetFileName(file), bad.Message);
            }
        }
    }

    [LoggerMessage(Level = LogLevel.Debug, Message = "Dropped {Count} mailbox item(s) kept past their retention")]
    private partial void LogExpired(int count);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A mailbox couldn't be saved: {Problem}")]
    private partial void LogUnsaved(string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "A mailbox file ({File}) couldn't be read and was skipped: {Problem}")]
    private partial void LogUnreadable(string file, string problem);
}
