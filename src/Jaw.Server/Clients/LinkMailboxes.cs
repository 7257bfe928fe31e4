namespace Jaw.Server.Clients;

/// <summary>
/// The meeting place of a device link (/api/link): the new device leaves its offer under the link's id, the device
/// that approves it reads the offer and leaves its sealed reply under the same id, and the new device reads that. One
/// blob each way per link, overwritten when sent again, gone <see cref="Lifetime"/> after the offer came; at most
/// <see cref="MaxLinks"/> links and <see cref="MaxBytes"/> bytes are held at once, so what the node keeps for people it
/// doesn't know stays bounded. Nothing here is read or checked: the offer is bound to its code by hash, and the reply
/// is sealed to the offer's keys.
/// </summary>
public sealed class LinkMailboxes(TimeProvider time)
{
    /// <summary>How long a link stays open; as long as the new device shows its code.</summary>
    public static readonly TimeSpan Lifetime = TimeSpan.FromMinutes(10);

    /// <summary>Most links open at once.</summary>
    public const int MaxLinks = 256;

    /// <summary>Most bytes held across every link's offer and reply.</summary>
    public const long MaxBytes = 64L * 1024 * 1024;

    /// <summary>Longest link id, in hex digits (a 256-bit id).</summary>
    public const int MaxIdLength = 64;

    private readonly Lock _lock = new();
    private readonly Dictionary<string, Link> _links = new(StringComparer.Ordinal);

    private sealed record Link(byte[] Offer, byte[]? Reply, DateTimeOffset Opened);

    /// <summary>Leaves (or replaces) a link's offer; false for an id that isn't one, or when the node holds all it
    /// may.</summary>
    public bool PostOffer(string id, byte[] offer)
    {
        ArgumentNullException.ThrowIfNull(offer);
        if (Key(id) is not { } key) return false;
        lock (_lock)
        {
            Expire();
            var held = _links.GetValueOrDefault(key);
            if (held is null && _links.Count >= MaxLinks) return false;
            if (Bytes() - Size(held) + offer.Length > MaxBytes) return false;
            _links[key] = new Link(offer, null, time.GetUtcNow());
            return true;
        }
    }

    /// <summary>The offer left under the id, or null when there is none (or it expired).</summary>
    public byte[]? Offer(string id)
    {
        if (Key(id) is not { } key) return null;
        lock (_lock)
        {
            Expire();
            return _links.GetValueOrDefault(key)?.Offer;
        }
    }

    /// <summary>Leaves (or replaces) the reply to a link's offer; false when no offer waits under the id, or the node
    /// holds all it may.</summary>
    public bool PostReply(string id, byte[] reply)
    {
        ArgumentNullException.ThrowIfNull(reply);
        if (Key(id) is not { } key) return false;
        lock (_lock)
        {
            Expire();
            if (_links.GetValueOrDefault(key) is not { } held) return false;
            if (Bytes() - (held.Reply?.Length ?? 0) + reply.Length > MaxBytes) return false;
            _links[key] = held with { Reply = reply };
            return true;
        }
    }

    /// <summary>The reply left under the id, or null when there is none yet (or the link expired).</summary>
    public byte[]? Reply(string id)
    {
        if (Key(id) is not { } key) return null;
        lock (_lock)
        {
            Expire();
            return _links.GetValueOrDefault(key)?.Reply;
        }
    }

    /// <summary>The id as the links are filed (lower-case hex), or null when it isn't 1 to 64 hex digits.</summary>
    private static string? Key(string id) =>
        id is { Length: > 0 and <= MaxIdLength } && id.All(char.IsAsciiHexDigit) ? id.ToLowerInvariant() : null;

    /// <summary>Drops the links opened longer ago than the lifetime; the caller holds the lock.</summary>
    private void Expire()
    {
        var before = time.GetUtcNow() - Lifetime;
        foreach (var key in _links.Where(l => l.Value.Opened <= before).Select(l => l.Key).ToList())
            _links.Remove(key);
    }

    private long Bytes() => _links.Values.Sum(Size);

    private static long Size(Link? link) => link is null ? 0 : link.Offer.Length + (link.Reply?.Length ?? 0);
}
