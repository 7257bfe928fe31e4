using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Forwarding;
using Jaw.Server.Peers;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Profiles;

/// <summary>
/// The node's own profile: the name, description and picture its owners gave it, with the node's forwarder details
/// riding along, signed with the node's key. It is kept in the state folder, so a restart publishes the same profile, and
/// put in the node profile directory, whose gossip carries it.
/// </summary>
public sealed partial class LocalNodeProfile
{
    private const string FileName = "node-profile";

    private readonly LocalNode _local;
    private readonly RecordDirectory<NodeId, NodeProfile> _directory;
    private readonly ForwarderIdentity _forwarder;
    private readonly string _folder;
    private readonly TimeProvider _time;
    private readonly ILogger<LocalNodeProfile> _logger;
    private readonly Lock _lock = new();
    private NodeProfile? _current;

    public LocalNodeProfile(LocalNode local, RecordDirectory<NodeId, NodeProfile> directory, ForwarderIdentity forwarder,
        NodeDataPaths paths, TimeProvider time, ILogger<LocalNodeProfile> logger)
    {
        ArgumentNullException.ThrowIfNull(paths);
        _local = local;
        _directory = directory;
        _forwarder = forwarder;
        _folder = paths.StateDirectory;
        _time = time;
        _logger = logger;
    }

    /// <summary>The profile this node publishes, or null while it has none.</summary>
    public NodeProfile? Current
    {
        get { lock (_lock) return _current; }
    }

    private string FilePath => Path.Combine(_folder, FileName);

    /// <summary>Takes up the profile kept from an earlier run; one that isn't this node's or fails its signature is
    /// left.</summary>
    public void Load()
    {
        try
        {
            if (StateFile.Read(FilePath) is not { } bytes)
                return;
            var profile = NodeProfile.Decode(bytes);
            if (profile.Id != _local.Identity.Id || !profile.VerifySignature())
            {
                LogUnreadable("it isn't this node's");
                return;
            }
            lock (_lock) _current = profile;
            // One past its lifetime is refused here and re-signed by the next maintenance round.
            _directory.Merge(profile);
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException or FormatException)
        {
            LogUnreadable(bad.Message);
        }
    }

    /// <summary>Signs and keeps a new revision from an owner's draft, for the caller to publish.</summary>
    /// <exception cref="ArgumentException">The name or description is past its limits.</exception>
    public NodeProfile Set(ProfileMessages.NodeProfileDraft draft)
    {
        ArgumentNullException.ThrowIfNull(draft);
        lock (_lock) return SignLocked(draft.Name, draft.Description, draft.Picture);
    }

    /// <summary>
    /// Re-signs the profile once it is older than <paramref name="after"/> or the forwarder's details moved on (and
    /// makes a nameless one for a node that forwards but has none yet), for the caller to publish; null when nothing
    /// needed doing.
    /// </summary>
    public NodeProfile? RefreshIfDue(TimeSpan after)
    {
        var forwarder = _forwarder.Info;
        lock (_lock)
        {
            if (_current is null && !forwarder.On)
                return null;
            if (_current is not null && Equals(_current.Forwarder, forwarder)
                && _time.GetUtcNow().ToUnixTimeSeconds() - _current.IssuedAt < after.TotalSeconds)
                return null;
            return SignLocked(_current?.Name ?? "", _current?.Description ?? "", _current?.Picture);
        }
    }

    /// <summary>The next revision, kept and filed in the directory; the caller holds the lock.</summary>
    private NodeProfile SignLocked(string name, string description, PictureRef? picture)
    {
        var now = _time.GetUtcNow();
        var sequence = Math.Max((_current?.Sequence ?? 0) + 1, (ulong)now.ToUnixTimeMilliseconds());
        var profile = NodeProfile.Create(_local.Identity.Key, name, description, picture, sequence, now, _forwarder.Info);
        _current = profile;
        try
        {
            SecretFile.EnsureDirectory(_folder);
            StateFile.Write(FilePath, profile.Encode());
        }
        catch (Exception bad) when (bad is IOException or UnauthorizedAccessException)
        {
            LogUnsaved(bad.Message);
        }
        _directory.Merge(profile);
        return profile;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "The node's profile couldn't be read and was skipped: {Problem}")]
    private partial void LogUnreadable(string problem);

    [LoggerMessage(Level = LogLevel.Warning, Message = "The node's profile couldn't be saved: {Problem}")]
    private partial void LogUnsaved(string problem);
}
