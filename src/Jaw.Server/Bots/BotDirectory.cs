using System.Formats.Cbor;
using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Bots;

/// <summary>
/// The bots this node knows of: the listed profiles people browse and search, the unlisted ones it hands out by id, and
/// the bots its owners feature (kept in the state folder). A bot's newest profile, listed or not, is the one that counts.
/// </summary>
public sealed partial class BotDirectory
{
    private const string FileName = "featured-bots.state";

    private readonly RecordDirectory<UserId, BotProfile> _listed;
    private readonly BotProfileGossip _gossip;
    private readonly UnlistedBotProfileGossip _unlisted;
    private readonly string _folder;
    private readonly ILogger<BotDirectory> _logger;
    private readonly Lock _lock = new();
    private readonly List<UserId> _featured = [];

    public BotDirectory(RecordDirectory<UserId, BotProfile> listed, BotProfileGossip gossip,
        UnlistedBotProfileGossip unlisted, NodeDataPaths paths, ILogger<BotDirectory> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _listed = listed;
        _gossip = gossip;
        _unlisted = unlisted;
        _folder = paths.StateDirectory;
        _logger = logger;
        Load();
    }

    private string FilePath => Path.Combine(_folder, FileName);

    /// <summary>The listed bots matching a query, best first (<see cref="BotMessages.Search"/>); the newest without
    /// one.</summary>
    public IEnumerable<BotProfile> Search(string? query) => BotMessages.Search(Listed(), query ?? "");

    /// <summary>The bot's newest profile held here, listed or not.</summary>
    public BotProfile? Find(UserId bot)
    {
        ArgumentNullException.ThrowIfNull(bot);
        _listed.TryGet(bot, out var listed);
        _unlisted.Directory.TryGet(bot, out var unlisted);
        return listed is null || (unlisted is not null && unlisted.Sequence > listed.Sequence) ? unlisted : listed;
    }

    /// <summary>Takes a profile handed in, on the rail its listing calls for; what the directory made of it.</summary>
    public MergeResult Publish(BotProfile profile, PeerManager peers)
    {
        ArgumentNullException.ThrowIfNull(profile);
        return (profile.Listed ? (RecordGossip<UserId, BotProfile>)_gossip : _unlisted).Publish([profile], peers)[0];
    }

    /// <summary>The featured bots whose listed profile is held here, in the order they were featured.</summary>
    public IReadOnlyList<BotProfile> Featured
    {
        get
        {
            List<UserId> featured;
            lock (_lock) featured = [.. _featured];
            return [.. featured.Select(Find).OfType<BotProfile>().Where(p => p.Listed)];
        }
    }

    /// <summary>Features a bot or stops featuring it; returns why not, or null when done (or nothing needed doing).</summary>
    public string? SetFeatured(UserId bot, bool on)
    {
        ArgumentNullException.ThrowIfNull(bot);
        if (on && Find(bot) is not { Listed: true })
            return "This node holds no listed profile of that bot.";
        lock (_lock)
        {
            if (_featured.Contains(bot) == on) return null;
            if (on && _featured.Count >= BotMessages.MaxFeatured) return $"At most {BotMessages.MaxFeatured} bots can be featured.";
            if (on) _featured.Add(bot);
            else _featured.Remove(bot);
            Save();
        }
        return null;
    }

    /// <summary>Listed profiles no newer unlisted one replaces.</summary>
    private IEnumerable<BotProfile> Listed() =>
        _listed.All.Where(p => p.Listed && !(_unlisted.Directory.TryGet(p.Id, out var u) && u!.Sequence > p.Sequence));

    /// <summary>Writes the featured bots; the caller holds the lock.</summary>
    private void Save()
    {
        var w = new CborWriter(CborConformanceMode.Canonical);
        w.WriteStartArray(_featured.Count);
        foreach (var bot in _featured)
            w.WriteByteString(bot.Key.Bytes);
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
            for (var n = r.ReadStartArray() ?? throw new FormatException("Indefinite array."); n > 0; n--)
                _featured.Add(new UserId(new PublicKey(r.ReadByteString())));
            r.ReadEndArray();
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or CborContentException
                                        or InvalidOperationException or FormatException or ArgumentException)
        {
            LogUnreadable(bad.Message);
        }
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The featured bots couldn't be saved: {Problem}")]
    private partial void LogUnsaved(string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The featured bots' file couldn't be read and was skipped: {Problem}")]
    private partial void LogUnreadable(string problem);
}
