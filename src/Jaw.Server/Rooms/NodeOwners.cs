using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Rooms;

/// <summary>
/// Who owns this node — the accounts named in Jaw:Owners — and what they chose to show on it: the rooms they pinned
/// and the node apps they feature. The choices are kept in the state folder and rewritten on each change.
/// </summary>
public sealed partial class NodeOwners
{
    /// <summary>Most node apps featured at once.</summary>
    public const int MaxFeaturedApps = 50;

    private const string FileName = "node-owners.state";
    private readonly HashSet<UserId> _owners = [];
    private readonly string _folder;
    private readonly ILogger<NodeOwners> _logger;
    private readonly Lock _lock = new();
    private readonly List<RoomListing> _pins = [];
    private readonly List<PublicKey> _featured = [];

    public NodeOwners(IConfiguration configuration, NodeDataPaths paths, ILogger<NodeOwners> logger)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(paths);
        _folder = paths.StateDirectory;
        _logger = logger;
        // A list of account ids, or one on its own; an id that doesn't read is left out and said so.
        var section = configuration.GetSection("Jaw:Owners");
        foreach (var text in section.GetChildren().Select(c => c.Value).Append(section.Value).OfType<string>())
        {
            try { _owners.Add(UserId.Parse(text.Trim())); }
            catch (Exception e) when (e is FormatException or ArgumentException) { LogBadOwner(text); }
        }
        Load();
    }

    private string FilePath => Path.Combine(_folder, FileName);

    public bool IsOwner(UserId user) => _owners.Contains(user);

    /// <summary>The rooms the owners pinned, in the order they were pinned.</summary>
    public IReadOnlyList<RoomListing> Pins
    {
        get { lock (_lock) return [.. _pins]; }
    }

    /// <summary>The node apps the owners feature, in the order they were featured.</summary>
    public IReadOnlyList<PublicKey> FeaturedApps
    {
        get { lock (_lock) return [.. _featured]; }
    }

    /// <summary>
    /// Features a node app or stops featuring it, for an owner; <paramref name="known"/> says whether this node knows
    /// the app. Returns why not, or null when done (or nothing needed doing).
    /// </summary>
    public string? SetFeaturedApp(UserId user, PublicKey app, bool on, Func<PublicKey, bool> known)
    {
        ArgumentNullException.ThrowIfNull(app);
        ArgumentNullException.ThrowIfNull(known);
        if (!IsOwner(user)) return "Only this node's owners can feature apps.";
        if (on && !known(app)) return "This node doesn't know that app.";
        lock (_lock)
        {
            if (_featured.Contains(app) == on) return null;
            if (on && _featured.Count >= MaxFeaturedApps) return $"At most {MaxFeaturedApps} apps can be featured.";
            if (on) _featured.Add(app);
            else _featured.Remove(app);
            Save();
        }
        return null;
    }

    /// <summary>
    /// Pins a room or unpins it, for an owner: the listing <paramref name="listingOf"/> finds for the room is what the
    /// pin holds (a newer one replaces it), at most <paramref name="max"/> rooms. Returns why not, or null when done (or
    /// nothing needed doing).
    /// </summary>
    public string? SetPinnedRoom(UserId user, SealedObjectId room, bool on, Func<SealedObjectId, RoomListing?> listingOf, int max)
    {
        ArgumentNullException.ThrowIfNull(room);
        ArgumentNullException.ThrowIfNull(listingOf);
        if (!IsOwner(user)) return "Only this node's owners can pin rooms.";
        var listing = on ? listingOf(room) : null;
        if (on && listing is null) return "This node doesn't know that room's listing.";
        lock (_lock)
        {
            var at = _pins.FindIndex(p => p.Id == room);
            if (!on && at < 0) return null;
            if (on && at < 0 && _pins.Count >= max) return $"At most {max} rooms can be pinned.";
            if (!on) _pins.RemoveAt(at);
            else if (at >= 0) _pins[at] = listing!;
            else _pins.Add(listing!);
            Save();
        }
        return null;
    }

    /// <summary>Writes the pins and the featured apps; the caller holds the lock.</summary>
    private void Save()
    {
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(2);
        w.WriteStartArray(_pins.Count);
        foreach (var listing in _pins)
            w.WriteByteString(listing.Encode());
        w.WriteEndArray();
        w.WriteStartArray(_featured.Count);
        foreach (var app in _featured)
            w.WriteByteString(app.Bytes);
        w.WriteEndArray();
        w.WriteEndArray();
        try
        {
            SecretFile.EnsureDirectory(_folder);
            StateFile.Write(FilePath, w.Encode());
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException)
        {
            LogUnsaved(bad.Message);
        }
    }

    private void Load()
    {
        try
        {
            if (StateFile.Read(FilePath) is not { } bytes) return;
            var r = new CborReader(bytes, CborConformanceMode.Canonical);
            r.ReadStartArray();
            for (var n = r.ReadStartArray() ?? throw new FormatException("Indefinite array."); n > 0; n--)
            {
                // A pin whose listing no longer verifies is dropped.
                var listing = RoomListing.Decode(r.ReadByteString());
                if (listing.VerifySignature()) _pins.Add(listing);
            }
            r.ReadEndArray();
            for (var n = r.ReadStartArray() ?? throw new FormatException("Indefinite array."); n > 0; n--)
                _featured.Add(new PublicKey(r.ReadByteString()));
            r.ReadEndArray();
            r.ReadEndArray();
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or CborContentException
                                        or InvalidOperationException or FormatException or ArgumentException)
        {
            LogUnreadable(bad.Message);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Jaw:Owners names {Text}, which isn't an account id; it is left out")]
    private partial void LogBadOwner(string text);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The node owners' choices couldn't be saved: {Problem}")]
    private partial void LogUnsaved(string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The node owners' file couldn't be read and was skipped: {Problem}")]
    private partial void LogUnreadable(string problem);
}
