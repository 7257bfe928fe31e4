/*
 * Keeps a room's per-channel worktree history and decides which snapshot a worktree may be rebuilt
 * from. Snapshot parts are grouped by author and snapshot id, joined, and checked against a
 * SHA-256 id; results go into a process-wide cache under a lock. Edits go into a per-channel log
 * tagged with the author's file permissions, while snapshots and checks on them go into their own
 * lists once the Allows predicates accept them. Standing weighs the checks on a snapshot by file
 * authority, and RebaseWorktrees uses it to replay onto the latest counting snapshot the logged
 * edits its coverage leaves out.
 */
namespace Jaw.Core.Rooms;

using System.Formats.Cbor;
using System.Security.Cryptography;
using System.Threading;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Worktrees;

/// <summary>
/// A room's state, folded from its events.
/// </summary>
public sealed partial class RoomState
{
    private static readonly IReadOnlySet<string> NoRoles = new HashSet<string>();
    /// <summary>
    /// Static, so it is shared by every RoomState; keyed by the ordered part ids, a null value
    /// records a set that failed hash verification so it is not rehashed.
    /// </summary>
    private static readonly Dictionary<string, byte[]?> Assembled = new(StringComparer.Ordinal);
    private static readonly Lock AssembledLock = new();
    public static readonly TimeSpan SnapshotSpacing = TimeSpan.FromMinutes(10);

    public sealed record KeyMember(byte[] EncryptionKey, string Label) { }

    public sealed partial record RemovalEntry(
        RoomOwnershipRecord Record,
        long SentAt,
        bool Enacted = false,
        bool Cancelled = false) { }

    /// <summary>A snapshot event with its content identity computed once.</summary>
    private sealed class Node(RoomEvent e, byte[] id)
    {
        public RoomEvent Event { get; } = e;
        public byte[] Id { get; } = id;
        /// <summary>
        /// Hex form of the id, computed once so cache keys can be built by plain concatenation.
        /// </summary>
        public string Hex { get; } = Convert.ToHexString(id);
    }

    /// <summary>Concatenates one snapshot's parts and returns the bytes and first part's event when the part set is whole.</summary>
    private static (byte[] Bytes, RoomEvent Snapshot, List<Node> Parts)? Assemble(List<Node> parts)
    {
        // A set is whole only with exactly one Begin part and exactly one End part; zero or
        // duplicates of either reject it.
        if (parts.Where(p => p.Event.SnapshotStage == SnapshotStage.Begin).ToList() is not [var first] ||
            parts.Where(p => p.Event.SnapshotStage == SnapshotStage.End).ToList() is not [var end])
            return null;
        var begin = first.Event;
        var data = parts.Where(p => p.Event.SnapshotStage == SnapshotStage.Data).ToList();
        // Every part must share the Begin part's author, declared part count and Lamport, and the
        // Data parts must be exactly the indices below SnapshotParts, each once; for SnapshotParts
        // 3 the Data indices must be 0, 1, 2.
        if (parts.Any(p =>
                p.Event.Author != begin.Author ||
                p.Event.SnapshotParts != begin.SnapshotParts ||
                p.Event.Lamport != begin.Lamport) ||
            data.Count != begin.SnapshotParts ||
            data.Select(p => p.Event.SnapshotPart).Distinct().Count() != begin.SnapshotParts ||
            data.Any(p => p.Event.SnapshotPart >= begin.SnapshotParts))
            return null;
        var ordered = data.OrderBy(p => p.Event.SnapshotPart).ToList();
        var key = string.Concat(ordered.Select(p => p.Hex));
        // Cache hits return the stored bytes with this call's Begin event and parts, or null for a
        // set already known to be bad.
        lock (AssembledLock)
            if (Assembled.TryGetValue(key, out var cached))
                return cached is null ? null : (cached, begin, parts);
        var bytes = ordered.SelectMany(p => p.Event.SnapshotData).ToArray();
        // The joined bytes must hash to the Begin event's SnapshotId, so a tampered or misordered
        // part fails here.
        var ok = Convert.ToHexString(SHA256.HashData(bytes)) == Convert.ToHexString(begin.SnapshotId);
        lock (AssembledLock)
        {
            // The cache is emptied outright once it holds MaxAssembled entries, bounding memory
            // without tracking use.
            if (Assembled.Count >= MaxAssembled) Assembled.Clear();
            Assembled[key] = ok ? bytes : null;
        }
        return ok ? (bytes, begin, parts) : null;
    }

    private static string SnapshotKey(RoomEvent e) =>
        $"{e.Author}:{Convert.ToHexString(e.SnapshotId)}";

    /// <summary>
    /// Only events that declare at least one part take part; each author-and-snapshot group that
    /// assembles becomes one entry under SnapshotKey.
    /// </summary>
    private static Dictionary<string, (byte[] Bytes, RoomEvent Snapshot, List<Node> Parts)> Snapshots(
        IEnumerable<Node> ordered) =>
        ordered.Where(n => n.Event.SnapshotParts >= 1)
            .GroupBy(n => SnapshotKey(n.Event))
            .Select(g => (g.Key, res: Assemble(g.ToList())))
            .Where(t => t.res is not null)
            .ToDictionary(t => t.Key, t => t.res!.Value);

    /// <summary>
    /// Orders by the user id's string form with ordinal comparison, giving the same order on every
    /// machine.
    /// </summary>
    private static List<KeyValuePair<UserId, T>> Sorted<T>(Dictionary<UserId, T> d) =>
        d.OrderBy(x => x.Key.ToString(), StringComparer.Ordinal).ToList();

    private static void WriteList<T>(CborWriter w, IReadOnlyList<T> items, Action<CborWriter, T> write)
    {
        w.WriteStartArray(items.Count);
        foreach (var i in items) write(w, i);
        w.WriteEndArray();
    }

    private static void ReadList(CborReader r, Action<CborReader> read)
    {
        // Only definite-length arrays are read, and at most 200,000 entries, so a declared count
        // cannot drive an unbounded loop.
        var n = r.ReadStartArray() ?? throw new FormatException("Indefinite list.");
        if (n > 200_000) throw new FormatException("Too many entries.");
        for (var i = 0; i < n; i++) read(r);
        r.ReadEndArray();
    }

    public IReadOnlyList<WorktreeLogEntry> WorktreeLog(string channel) =>
        _worktreeLog.GetValueOrDefault(channel) ?? [];

    public IReadOnlyList<RoomEvent> WorktreeSnapshots(string channel) =>
        _worktreeSnapshots.GetValueOrDefault(channel) ?? [];

    public IReadOnlyList<RoomEvent> SnapshotChecks(string channel) =>
        _snapshotChecks.GetValueOrDefault(channel) ?? [];

    public RoomEvent WorktreeBase(string channel) =>
        _worktreeBase.GetValueOrDefault(channel);

    /// <summary>
    /// For each author device in the log, the highest Lamport logged, in the order devices first
    /// appear, capped at the first 256 devices.
    /// </summary>
    public IReadOnlyList<(PublicKey Device, ulong Lamport)> WorktreeFrontier(string channel)
    {
        var coverage = new List<(PublicKey, ulong)>();
        coverage.AddRange(WorktreeLog(channel)
            .GroupBy(l => l.Event.AuthorDevice)
            .Select(g => (g.Key, g.Max(l => l.Event.Lamport))).Take(256));
        return coverage.AsReadOnly();
    }

    /// <summary>
    /// True only when the event's device is listed and its Lamport is at or below that device's
    /// entry: with coverage D at 5, D's event at 3 is covered and at 6 is not; unlisted devices are
    /// never covered.
    /// </summary>
    public static bool Covers(IReadOnlyList<(PublicKey Device, ulong Lamport)> coverage, RoomEvent e)
    {
        ArgumentNullException.ThrowIfNull(coverage);
        ArgumentNullException.ThrowIfNull(e);
        foreach (var (device, lamport) in coverage)
            if (device == e.AuthorDevice) return e.Lamport <= lamport;
        return false;
    }

    /// <summary>
    /// Worktree authority of a user in a channel: <c>-1</c> without <c>ViewChannel</c>, <c>7</c> for the owner,
    /// otherwise the highest of <c>EditFiles</c> (1) &lt; <c>DeleteFiles</c> (2) &lt; <c>ManageChannel</c> (3)
    /// &lt; <c>ManageFiles</c> (4) &lt; <c>ManageChannelPermissions</c> (5) &lt; <c>Administrator</c> (6),
    /// and <c>0</c> for none of them.
    /// </summary>
    public int FileAuthority(UserId user, string channel)
    {
        ArgumentNullException.ThrowIfNull(user);
        // The view check comes first, so even the owner gets -1 in a channel they cannot view.
        if (!CanView(user, channel)) return -1;
        if (IsOwner(user)) return 7;
        var p = PermissionsOf(user, channel);
        return p.HasFlag(RoomPermissions.Administrator) ? 6
            : p.HasFlag(RoomPermissions.ManageChannelPermissions) ? 5
            : p.HasFlag(RoomPermissions.ManageFiles) ? 4
            : p.HasFlag(RoomPermissions.ManageChannel) ? 3
            : p.HasFlag(RoomPermissions.DeleteFiles) ? 2
            : p.HasFlag(RoomPermissions.EditFiles) ? 1 : 0;
    }

    /// <summary>The checks on a snapshot, split by verdict, and whether the snapshot counts.</summary>
    public SnapshotStanding Standing(string channel, RoomEvent snapshot)
    {
        ArgumentNullException.ThrowIfNull(snapshot);
        var id = snapshot.Id;
        // Only checks aimed at this snapshot's id, from authors who can still view the channel,
        // are weighed.
        var checks = SnapshotChecks(channel).Where(c => c.TargetEvent.AsSpan().SequenceEqual(id) && FileAuthority(c.Author, channel) >= 0).ToList();
        var countingAuthors = checks.Where(c => c.CheckOk).Select(c => c.Author).Distinct().ToList();
        var disagreeingAuthors = checks.Where(c => !c.CheckOk).Select(c => c.Author).Distinct().ToList();
        var countingWeight = Weight(countingAuthors);
        var disagreeingWeight = Weight(disagreeingAuthors);
        // With no approvals, a snapshot counts only if nobody objects and no viewer outranks its
        // author. Otherwise approvers win on a higher top authority, or on more holders of an
        // equal top: approvers at 4 and 1 against objectors at 4 and 4 gives (4,1) against (4,2),
        // so it does not count.
        var counts = countingAuthors.Count == 0
            ? disagreeingAuthors.Count == 0
                && Viewers(channel).All(v => HeldByEveryone(snapshot.Author, v))
            : countingWeight.Level > disagreeingWeight.Level
                || (countingWeight.Level == disagreeingWeight.Level && countingWeight.Top > disagreeingWeight.Top);
        return new SnapshotStanding(snapshot, countingAuthors, disagreeingAuthors, counts);

        // The highest file authority among the authors, and how many of them hold it.
        (int Level, int Top) Weight(List<UserId> authors)
        {
            var levels = authors.Select(a => FileAuthority(a, channel)).ToList();
            // An empty list gives level -1 and count 0, so any viewing approver beats having no
            // objectors.
            var level = levels.DefaultIfEmpty(-1).Max();
            return (level, levels.Count(l => l == level));
        }

        // The viewer has no more authority over the channel's files than the author.
        bool HeldByEveryone(UserId author, UserId viewer) =>
            FileAuthority(viewer, channel) <= FileAuthority(author, channel);
    }

    private void NoteWorktree(RoomEvent e, bool beforeBase)
    {
        // Only the four edit-like kinds are logged, and only for channels that already have a
        // worktree.
        if (e.Kind is not (RoomEventKind.WorktreeChange or RoomEventKind.TextEdit or
            RoomEventKind.VersionLabel or RoomEventKind.TextSplit) ||
            !_worktrees.ContainsKey(e.Channel)) return;
        if (beforeBase)
        {
            // Events before the base are judged by membership at their Lamport and logged with all
            // three rights, not by current permissions.
            if (WasMember(e.Author, e.Lamport))
                Log(e.Channel).Add(
                    new WorktreeLogEntry(e, MayEdit: true, MayDelete: true, MayManage: true));
            return;
        }
        // Later events use the author's current permissions, and authors without ViewChannel are
        // dropped from the log.
        var p = PermissionsOf(e.Author, e.Channel);
        if (p.HasFlag(RoomPermissions.ViewChannel))
            Log(e.Channel).Add(
                new WorktreeLogEntry(e,
                    p.HasFlag(RoomPermissions.EditFiles),
                    p.HasFlag(RoomPermissions.DeleteFiles),
                    p.HasFlag(RoomPermissions.ManageFiles)));
    }

    private List<WorktreeLogEntry> Log(string channel) =>
        _worktreeLog.TryGetValue(channel, out var l) ? l : _worktreeLog[channel] = [];

    /// <summary>
    /// Has is asked about ViewChannel and EditFiles together. The author's earlier snapshots must
    /// be at least SnapshotSpacing apart in SentAt, whichever comes first: 1,500,000 ms after one
    /// at 1,000,000 ms is 500,000 ms, under the 600,000 ms of ten minutes, so it is refused.
    /// </summary>
    private bool AllowsWorktreeSnapshot(RoomEvent e) =>
        _worktrees.ContainsKey(e.Channel) &&
        Has(e.Author, RoomPermissions.ViewChannel | RoomPermissions.EditFiles, e.Channel) &&
        WorktreeSnapshots(e.Channel).Where(s => s.Author == e.Author)
            .All(s => Math.Abs(e.SentAt - s.SentAt) >= (long)SnapshotSpacing.TotalMilliseconds);

    private bool AllowsSnapshotCheck(RoomEvent e)
    {
        if (!_worktrees.ContainsKey(e.Channel) || !CanView(e.Author, e.Channel)) return false;
        var target = WorktreeSnapshots(e.Channel)
            .FirstOrDefault(s => s.Id.AsSpan().SequenceEqual(e.TargetEvent));
        // A check must target a recorded snapshot, cannot come from that snapshot's own author,
        // and each author may check a given snapshot only once.
        return target is not null &&
            target.Author != e.Author &&
            !SnapshotChecks(e.Channel).Any(c => c.Author == e.Author && c.TargetEvent.AsSpan().SequenceEqual(e.TargetEvent));
    }

    private void NoteSnapshotEvent(RoomEvent e)
    {
        // Any kind other than WorktreeSnapshot is filed as a check.
        var log = e.Kind == RoomEventKind.WorktreeSnapshot ? _worktreeSnapshots : _snapshotChecks;
        if (!log.TryGetValue(e.Channel, out var l)) log[e.Channel] = l = [];
        l.Add(e);
    }

    private void RebaseWorktrees(Func<RoomEvent, WorktreeSnapshotData?>? data)
    {
        // With no data source there is nothing to rebuild from, so worktrees and bases stay as
        // they are.
        if (data is null) return;
        // Iterates over a copy of the keys because worktree entries are reassigned inside the
        // loop.
        foreach (var channel in _worktrees.Keys.ToList())
        {
            // Latest recorded snapshots are tried first, and the first usable one wins.
            foreach (var snapshot in WorktreeSnapshots(channel).Reverse())
            {
                if (!Standing(channel, snapshot).Counts) continue;
                var encoded = data(snapshot);
                // Skips snapshots whose data is unavailable or whose hash differs from the
                // DataHash the snapshot event declared.
                if (encoded is null || !encoded.Hash().AsSpan().SequenceEqual(snapshot.DataHash)) continue;
                // Replays only logged events the snapshot's coverage does not include, on top of
                // the snapshot's content.
                var rebased = Jaw.Core.Worktrees.Worktree.Replay(encoded, WorktreeLog(channel), e => !Covers(snapshot.Coverage, e));
                // A failed replay ends the search for this channel, leaving its worktree and base
                // unchanged instead of trying older snapshots.
                if (rebased is null) break;
                _worktrees[channel] = rebased;
                _worktreeBase[channel] = snapshot;
                break;
            }
        }
    }
}
