using System.Formats.Cbor;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Rooms;

namespace Jaw.Tests.Core;

public class RoomSnapshotTests
{
    static readonly SigningKeyPair Alice = SigningKeyPair.Generate(), Bob = SigningKeyPair.Generate(), Carol = SigningKeyPair.Generate();
    static readonly UserId A = User(Alice), B = User(Bob), C = User(Carol), Dave = User(SigningKeyPair.Generate()),
        Eve = User(SigningKeyPair.Generate()), Frank = User(SigningKeyPair.Generate());
    readonly SealedObjectId _room;
    readonly byte[] _nonce;
    readonly List<RoomEvent> _events = [];
    readonly RoomEvent _bobJoin, _hi;

    static UserId User(SigningKeyPair k) => new(k.PublicKey);

    RoomEvent Post(SigningKeyPair k, Func<RoomEvent, RoomEvent> body)
    {
        var e = RoomEvent.Sign(body(new RoomEvent
        {
            Room = _room, Author = User(k), AuthorDevice = k.PublicKey, Lamport = (ulong)_events.Count + 1,
            Prev = _events.Count == 0 ? [] : [_events[^1].Id], SentAt = 1_700_000_000_000 + _events.Count, Kind = RoomEventKind.Message,
        }), k);
        _events.Add(e);
        return e;
    }

    // A multi-channel room with every section a snapshot writes: roles, overrides, bans, invites, pins,
    // a co-owner, a control key, a key member, an app channel, a deleted channel and a departure.
    public RoomSnapshotTests()
    {
        (_room, _nonce) = SealedObjectId.New(A, Alice.PublicKey);
        Post(Alice, d => d with { Kind = RoomEventKind.Create, Nonce = _nonce, RoomKind = RoomKind.MultiChannel, Visibility = RoomVisibility.Public, Name = "den" });
        _bobJoin = Post(Bob, d => d with { Kind = RoomEventKind.Join });
        Post(Carol, d => d with { Kind = RoomEventKind.Message, Lamport = 2, Channel = "main", Text = "before joining" });
        Post(Carol, d => d with { Kind = RoomEventKind.Join });
        Post(Alice, d => d with { Kind = RoomEventKind.UpsertRole, RoleDefinition = new("mod", "Mod", 0x00FF00, RoomPermissions.ManageMessages | RoomPermissions.Kick, 5) });
        Post(Alice, d => d with { Kind = RoomEventKind.AssignRoles, Target = B, Roles = ["mod"] });
        Post(Alice, d => d with { Kind = RoomEventKind.CreateChannel, Channel = "dev", Name = "Dev" });
        Post(Alice, d => d with { Kind = RoomEventKind.SetChannelPermissions, Channel = "dev", RoleId = "everyone", Deny = RoomPermissions.ViewChannel });
        Post(Alice, d => d with { Kind = RoomEventKind.SetUserPermissions, Channel = "dev", Target = C, Allow = RoomPermissions.ViewChannel });
        Post(Alice, d => d with { Kind = RoomEventKind.CreateChannel, Channel = "old", Name = "Old" });
        Post(Alice, d => d with { Kind = RoomEventKind.DeleteChannel, Channel = "old" });
        Post(Alice, d => d with { Kind = RoomEventKind.Invite, Target = Dave });
        Post(Alice, d => d with { Kind = RoomEventKind.Ban, Target = Eve });
        _hi = Post(Bob, d => d with { Channel = "main", Text = "hi" });
        Post(Carol, d => d with { Kind = RoomEventKind.Edit, TargetEvent = _hi.Id, Text = "not yours" });
        Post(Alice, d => d with { Kind = RoomEventKind.PinMessage, Channel = "main", TargetEvent = _hi.Id, Pinned = true });
        var grant = RoomOwnershipRecord.Sign(new RoomOwnershipRecord
        {
            Room = _room, Creator = A, Nonce = _nonce, Change = OwnershipChange.Grant, Author = A, Target = B, At = 1_700_000_000_100,
        }, Alice);
        Post(Alice, d => d with { Kind = RoomEventKind.Ownership, OwnershipRecord = grant.Encode() });
        Post(Alice, d => d with { Kind = RoomEventKind.ControlKey, Target = A, ControlKey = SigningKeyPair.Generate().PublicKey });
        Post(Alice, d => d with { Kind = RoomEventKind.InviteKey, Target = Frank, MemberKey = new byte[1216], Name = "laptop" });
        Post(Alice, d => d with { Kind = RoomEventKind.AddChannel, Channel = "app", Name = "App", ChannelKind = ChannelKind.App, AppKey = SigningKeyPair.Generate().PublicKey });
        Post(Alice, d => d with { Kind = RoomEventKind.Update, Name = "den", Topic = "talk", Description = "about", Tags = ["games"] });
        Post(Carol, d => d with { Kind = RoomEventKind.Leave });
    }

    /// <summary>An owner's snapshot of <paramref name="state"/>, as the client posts it.</summary>
    IReadOnlyList<RoomEvent> Parts(RoomState state, byte[] data) => RoomState.Snapshot(new RoomEvent
    {
        Room = _room, Author = A, AuthorDevice = Alice.PublicKey, Lamport = state.Lamport + 1, Prev = state.Heads,
        SentAt = 1_700_000_001_000, Kind = RoomEventKind.Snapshot,
    }, data, Alice);

    /// <summary>Every top-level item of a snapshot but the lamport (1) and the coverage (22).</summary>
    static List<string> Sections(byte[] snapshot)
    {
        var r = new CborReader(snapshot, CborConformanceMode.Canonical);
        var count = r.ReadStartArray()!.Value;
        return [.. Enumerable.Range(0, count).Select(i => Convert.ToHexString(r.ReadEncodedValue().Span)).Where((_, i) => i is not (1 or 22))];
    }

    static string Answers(RoomState s) => string.Join("|",
        s.Name, s.Topic, string.Join(",", s.Tags), string.Join(",", s.Channels), string.Join(",", s.Roles), s.Everyone,
        string.Join(",", s.Owners), string.Join(",", s.Banned.Order()), string.Join(",", s.Invited.OrderBy(u => u.ToString())),
        string.Join(",", s.Pins("main").Select(p => Convert.ToHexString(p.Message))), string.Join(",", s.ControlKeys.OrderBy(k => k.Key.ToString())),
        string.Join(",", s.KeyMembers.Keys.OrderBy(u => u.ToString())), string.Join(",", s.DeletedChannels), s.KeyBoundary("dev"),
        string.Join(",", new[] { A, B, C, Dave }.Select(u =>
            $"{s.IsMember(u)} {s.Rank(u)} {s.EntitledSince(u)} {s.PermissionsOf(u, "main")} {s.PermissionsOf(u, "dev")} {s.WasMember(u, 5)}")));

    // Trusted: the snapshot stands in for missing history (Build's start). Untrusted: its author is
    // not among the trusted owners, so it is taken in as one more owner event of the fold.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void RestoredStateAnswersTheSame(bool trusted)
    {
        var original = RoomState.Build(_room, _events)!;
        var snapshot = original.CaptureSnapshot();
        var restored = RoomState.Build(_room, [_events[0], .. Parts(original, snapshot)],
            trusted ? null : new HashSet<UserId> { Dave })!;

        Assert.Equal(trusted, restored.StartedFromSnapshot);
        Assert.Single(restored.AppliedSnapshots);
        Assert.Equal(Answers(original), Answers(restored));
        Assert.Equal([A, B], restored.Owners);
        Assert.Equal(Sections(snapshot), Sections(restored.CaptureSnapshot()));
    }

    // Messages the snapshot covers come back only if their author was in the room then and the
    // target rules still hold: Carol's pre-join message and her edit of Bob's message stay out.
    [Fact]
    public void CoveredMessagesReplayOnlyFromMembersAtTheTime()
    {
        var original = RoomState.Build(_room, _events)!;
        var restored = RoomState.Build(_room, [.. _events.Where(e => e != _bobJoin), .. Parts(original, original.CaptureSnapshot())])!;

        Assert.True(restored.StartedFromSnapshot);
        Assert.Equal(["hi"], restored.Messages.Select(m => m.Text));
        Assert.False(restored.Messages[0].Edited);
    }

    // The snapshot's ownership records are held to their signatures: one forged bit and the
    // snapshot is refused, so the fold starts over from the creation alone.
    [Fact]
    public void SnapshotWithAForgedOwnershipRecordIsRefused()
    {
        var original = RoomState.Build(_room, _events)!;
        var snapshot = original.CaptureSnapshot();
        var record = original.OwnershipRecords[0].Encode();
        snapshot[snapshot.AsSpan().IndexOf(record) + record.Length - 1] ^= 1; // the signature's last byte

        var restored = RoomState.Build(_room, [_events[0], .. Parts(original, snapshot)])!;

        Assert.False(restored.StartedFromSnapshot);
        Assert.Equal([A], restored.Owners);
    }

    // A corrupted snapshot reaching an ongoing fold is refused whole: nothing of it lands, even the
    // sections read before the fault.
    [Theory]
    [InlineData(true)]
    [InlineData(false)]
    public void CorruptedSnapshotIsRefusedAndChangesNothing(bool truncate)
    {
        var original = RoomState.Build(_room, _events)!;
        byte[] bad = [.. RoomState.Build(_room, [_events[0]])!.CaptureSnapshot()];
        if (truncate) bad = bad[..^1]; else bad[2] = 9; // cut the last item short / an unknown format

        var after = RoomState.Build(_room, [.. _events, .. Parts(original, bad)])!;

        Assert.Empty(after.AppliedSnapshots);
        Assert.Equal(Answers(original), Answers(after));
    }
}
