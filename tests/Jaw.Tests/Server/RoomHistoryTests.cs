/*
 * Tests how a node's ObjectStore keeps room history. It covers what the store accepts from peers
 * and from the app, how it pages items back, what survives a restart, and how caps, purges,
 * retention, temporary entries and posting limits remove or refuse items. Node builds an
 * ObjectStore over a history store in a per-name folder under _root and records it so Close can
 * shut it, which lets a test reopen the same folder as a restarted node. TestRoom makes rooms and
 * their signed items, and the shared Clock sets every timestamp, so tests call Advance before
 * maintenance or sweeps. One test instead links two real nodes and lets ObjectSync exchange items
 * between them.
 */
using System.Security.Cryptography;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Bots;
using Jaw.Server.Objects;
using Jaw.Server.Persistence;
using Jaw.Server.Peers;
using Jaw.Server.Rooms;
using Jaw.Server.Storage.History;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging.Abstractions;

namespace Jaw.Tests.Server;

// A node's rooms: the history store as Program.cs makes it (RoomHistoryStores.Create over the data directory) under
// the ObjectStore that decides what it takes, with items made as a room's members make them (signed by the room's
// write key, with a node's receipt). The clock is the test's own.
public sealed class RoomHistoryTests : IDisposable
{
    /// <summary>
    /// A fresh temporary folder per test instance; node folders such as "a" live under it, and
    /// Dispose deletes the whole tree.
    /// </summary>
    private readonly string _root = Directory.CreateTempSubdirectory("jaw-history-").FullName;
    /// <summary>
    /// Every history store Node opened, held so Close can dispose them.
    /// </summary>
    private readonly List<IDisposable> _stores = [];
    private readonly Clock _clock = new();
    /// <summary>
    /// This key puts node receipts on items. Self, its id, is the host passed when a test hosts a
    /// room on its lone store.
    /// </summary>
    private readonly SigningKeyPair _node = SigningKeyPair.Generate();
    private NodeId Self => new(_node.PublicKey);

    public void Dispose()
    {
        // Stores are shut before their folder is deleted, so none is still using its files.
        Close();
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public void StoredItemsAreReadBackInOrderPageByPageAfterARestart()
    {
        var room = new TestRoom();
        var objects = Node("a");
        objects.Host(room.Id, [], Self);
        // The header comes first, then five messages 1 to 5 ms past the clock, so all six are
        // accepted in one batch.
        List<byte[]> sent = [room.Header, .. Enumerable.Range(1, 5).Select(i => room.Item(_clock.Ms + i, _node))];
        Assert.Equal(6, objects.Add(room.Id, sent, ItemSource.Peer).Count);
        // These values are read before Close shuts the history store; the restarted node gets them
        // back through Import and ImportHeaders.
        var (saved, headers, bytes) = (objects.Export(), objects.ExportHeaders(), objects.TotalBytes);
        Close();

        var again = Node("a");
        again.Import(saved);
        again.ImportHeaders(headers);
        Assert.Equal(bytes, again.TotalBytes);
        // A page size of 2 splits the six items into three pages, and Read joins them back in the
        // order they were sent.
        Assert.Equal(sent, Read(again, room.Id, pageSize: 2));
        // A new item is still accepted after the restart, so the room is still hosted and its
        // header still known.
        Assert.Single(again.Add(room.Id, [room.Item(_clock.Ms + 9, _node)], ItemSource.Peer));
    }

    [Fact]
    public void APurgeAndATrimRemoveWhatTheyShouldAndKeepTheRest()
    {
        var room = new TestRoom();
        var config = Settings(("Jaw:Rooms:MaxItemsPerRoom", "3"));
        var objects = Node("a", config);
        objects.Host(room.Id, [], Self);
        var m = Enumerable.Range(1, 4).Select(i => room.Item(_clock.Ms + i, _node)).ToList();
        var state = room.Item(_clock.Ms + 5, _node, state: true);
        // Six items arrive: the header, four messages, and a state item between m[1] and m[2]. The
        // cap of 3 counts only the messages, so the state item survives.
        objects.Add(room.Id, [room.Header, m[0], m[1], state, m[2], m[3]], ItemSource.Peer);

        // Four messages over a cap of three: the earliest goes, noted as dropped, and isn't taken back from a peer.
        Assert.Equal([room.Header, m[1], state, m[2], m[3]], Read(objects, room.Id));
        // Asks for up to 10 dropped ids; total counts every drop, here only m[0].
        var (dropped, total) = objects.Dropped(room.Id, 10);
        Assert.Equal([Convert.ToHexString(SealedItem.IdOf(m[0]))], Hex(dropped));
        Assert.Equal(1, total);
        Assert.Empty(objects.Add(room.Id, [m[0]], ItemSource.Peer));

        // The creator purges a message and a state item; a snapshot recorded just now keeps the state.
        var paths = new NodeDataPaths(Path.Combine(_root, "a"));
        // Ownership records live under the same folder "a" as the store's data.
        var ownerships = new RoomOwnerships(paths, _clock, NullLogger<RoomOwnerships>.Instance);
        // The record is signed with the creator's key, stamped with the clock's current
        // milliseconds, and given 32 random bytes as Ref.
        Assert.True(ownerships.Add(RoomOwnershipRecord.Sign(new RoomOwnershipRecord
        {
            Room = room.Id, Creator = room.Creator, Nonce = room.Nonce, Change = OwnershipChange.Snapshot,
            Author = room.Creator, Target = room.Creator, Ref = RandomNumberGenerator.GetBytes(32), At = _clock.Ms,
        }, room.Me)));
        using var device = SigningKeyPair.Generate();
        using var encryption = EncryptionKeyPair.Generate();
        // The purge is signed by a device, so a directory holding the creator's device list, which
        // names that device, is given to RoomPurges.
        var devices = new RecordDirectory<UserId, DeviceList>();
        devices.Merge(DeviceList.Create(room.Me,
            [DeviceCertificate.Create(room.Me, device.PublicKey, encryption.PublicKey, _clock.GetUtcNow())], 1, _clock.GetUtcNow()));
        var purges = new RoomPurges(objects, devices, ownerships, _clock, NullLogger<RoomPurges>.Instance);
        var (result, refused) = purges.Apply(RoomPurge.Sign(new RoomPurge
        {
            Room = room.Id, Creator = room.Creator, Nonce = room.Nonce, Device = device.PublicKey,
            Items = [SealedItem.IdOf(m[1]), SealedItem.IdOf(state)], IssuedAt = _clock.GetUtcNow().ToUnixTimeSeconds(),
        }, device));

        // Removed is 1 even though two ids were named: m[1] goes and the state item stays.
        Assert.Equal(("", 1L, 1), (refused, result!.Removed, result.NewNotes));
        Assert.Equal([room.Header, state, m[2], m[3]], Read(objects, room.Id));
        // Like a dropped item, a purged one is not taken back from a peer.
        Assert.Empty(objects.Add(room.Id, [m[1]], ItemSource.Peer));
    }

    [Fact]
    public void HistoryPastItsRetentionExpires()
    {
        var room = new TestRoom();
        // Retention is one day, written as 1.00:00:00.
        var objects = Node("a", Settings(("Jaw:Storage:History:MaxAge", "1.00:00:00")));
        objects.Host(room.Id, [], Self);
        // older is one hour before the clock and newer is at the clock.
        var (older, newer) = (room.Item(_clock.Ms - 3_600_000, _node), room.Item(_clock.Ms, _node));
        objects.Add(room.Id, [room.Header, older, newer], ItemSource.Peer);
        // An item 25 hours old is already past the one-day limit and is refused on arrival.
        Assert.Empty(objects.Add(room.Id, [room.Item(_clock.Ms - 25 * 3_600_000L, _node)], ItemSource.Peer));

        // After 22 h, older is 23 h old and newer 22 h, both within 24 h, so Maintain keeps both.
        _clock.Advance(TimeSpan.FromHours(22));
        objects.Maintain();
        Assert.Equal([room.Header, older, newer], Read(objects, room.Id));
        // Another 1.5 h makes older 24.5 h old, past the limit, while newer, at 23.5 h, stays.
        _clock.Advance(TimeSpan.FromHours(1.5));
        objects.Maintain();
        Assert.Equal([room.Header, newer], Read(objects, room.Id));
    }

    [Fact]
    public async Task TwoNodesHostingARoomSendEachOtherTheItemsOneLacks()
    {
        var room = new TestRoom();
        // Filled in through Syncing's out parameter from each node's protocols callback; both are
        // used as soon as the two nodes have started.
        ObjectStore a = null!, b = null!;
        await using var nodeA = await PeerLinkTests.TestNode.StartAsync(Path.Combine(_root, "a"), null, protocols: n => [Syncing(n, "a", out a)]);
        await using var nodeB = await PeerLinkTests.TestNode.StartAsync(Path.Combine(_root, "b"), null, protocols: n => [Syncing(n, "b", out b)]);
        // Each node passes the other's id in Host's second argument and its own id last.
        a.Host(room.Id, [nodeB.Id], nodeA.Id);
        b.Host(room.Id, [nodeA.Id], nodeB.Id);
        // A holds the header and two items and B holds the header and one, each with receipts from
        // its own node key.
        a.Add(room.Id, [room.Header, room.Item(_clock.Ms, nodeA.Local.Identity.Key), room.Item(_clock.Ms + 1, nodeA.Local.Identity.Key)], ItemSource.Peer);
        b.Add(room.Id, [room.Header, room.Item(_clock.Ms + 2, nodeB.Local.Identity.Key)], ItemSource.Peer);

        // A must know B's record before it can dial B.
        nodeA.Nodes.Merge(nodeB.Local.Record);
        Assert.True(await nodeA.Connector.EnsureConnectedAsync(nodeB.Id, CancellationToken.None));
        // Polls up to 200 times at 50 ms (about 10 s) until both stores hold four ids: the shared
        // header and the three items.
        for (var wait = 0; wait < 200 && (a.Ids(room.Id).Count < 4 || b.Ids(room.Id).Count < 4); wait++)
            await Task.Delay(50);
        // Sorted hex compares the contents regardless of the order each store holds them in.
        Assert.Equal(Hex(Read(a, room.Id)), Hex(Read(b, room.Id)));
        Assert.Equal(4, a.Ids(room.Id).Count);
    }

    [Fact]
    public void TemporaryEntriesArePostedFetchedAndSweptOnceExpired()
    {
        var room = new TestRoom();
        var config = Settings();
        var objects = Node("a", config);
        objects.Host(room.Id, [], Self);
        objects.Add(room.Id, [room.Header], ItemSource.Peer);
        // The temporary store sits on the same ObjectStore, options and folder as node "a".
        var temporary = new TemporaryStore(objects, TemporaryOptions.From(config), HistoryOptions.From(config),
            new NodeDataPaths(Path.Combine(_root, "a")), _clock, NullLogger<TemporaryStore>.Instance);
        using var device = EncryptionKeyPair.Generate();
        // Each entry can be read by the one device key. Create's pickup value is not used here and
        // is disposed.
        byte[] Entry(TimeSpan life)
        {
            var (entry, pickup) = TemporaryEntry.Create(room.Id, room.Write, [device.PublicKey], "hello"u8,
                _clock.GetUtcNow(), _clock.GetUtcNow() + life);
            pickup.Dispose();
            return entry.Encode();
        }
        // brief lives 1 minute and longer lives 1 hour.
        var (brief, longer) = (Entry(TimeSpan.FromMinutes(1)), Entry(TimeSpan.FromHours(1)));

        Assert.Equal(TemporaryResult.Added, temporary.AddEntry(brief, fromApp: true).Result);
        Assert.Equal(TemporaryResult.Added, temporary.AddEntry(longer, fromApp: true).Result);
        // Posting the same bytes again gives Known, not a second copy.
        Assert.Equal(TemporaryResult.Known, temporary.AddEntry(longer, fromApp: true).Result);
        Assert.Equal([brief, longer], temporary.Page(room.Id, 0).Entries);
        // After 2 minutes, brief has expired and longer has 58 minutes left.
        _clock.Advance(TimeSpan.FromMinutes(2));
        // SweepAll returns how many entries it removed, here one.
        Assert.Equal(1, temporary.SweepAll());
        Assert.Equal([longer], temporary.Page(room.Id, 0).Entries);
    }

    [Fact]
    public void RefusesPostsOverAnAccountsLimitAndItemsNotWrittenWithTheRoomsKey()
    {
        var bot = new UserId(SigningKeyPair.Generate().PublicKey);
        var person = new UserId(SigningKeyPair.Generate().PublicKey);
        // Every account may post 2 times per minute, except the bot, which entry 0 of
        // Jaw:Bots:Limits holds to 1.
        var objects = Node("a", Settings(("Jaw:Rooms:MaxPostsPerMinute", "2"),
            ("Jaw:Bots:Limits:0:User", bot.ToString()), ("Jaw:Bots:Limits:0:PostsPerMinute", "1")));
        // The clock never moves here, so all counts fall in one minute: the bot's second post and
        // the person's third are refused.
        Assert.Equal([true, false], new[] { objects.TryCountPost(bot), objects.TryCountPost(bot) });
        Assert.Equal([true, true, false], new[] { objects.TryCountPost(person), objects.TryCountPost(person), objects.TryCountPost(person) });

        var room = new TestRoom();
        objects.Host(room.Id, [], Self);
        Assert.Empty(objects.Add(room.Id, [room.Item(_clock.Ms, _node)], ItemSource.App));              // no header yet
        objects.Add(room.Id, [room.Header], ItemSource.Peer);
        using var stranger = SigningKeyPair.Generate();
        Assert.Empty(objects.Add(room.Id, [room.Item(_clock.Ms, _node, writer: stranger)], ItemSource.App)); // not a member
        Assert.Empty(objects.Add(room.Id, [room.Item(_clock.Ms - 3_600_000, _node)], ItemSource.App));      // backdated
        // With a header present, the room's write key and a current time, the item is accepted.
        Assert.Single(objects.Add(room.Id, [room.Item(_clock.Ms, _node)], ItemSource.App));
    }

    private ObjectStore Node(string name, IConfiguration? config = null)
    {
        // Without a configuration, every setting is left to its default.
        config ??= Settings();
        var history = HistoryOptions.From(config);
        // The same name gives the same folder, so a second Node("a") reopens what the first one
        // wrote.
        var store = RoomHistoryStores.Create(history, new NodeDataPaths(Path.Combine(_root, name)));
        // The history store is cast to IDisposable so Close can shut it.
        _stores.Add((IDisposable)store);
        // AccountLimits reads the same configuration, which is where the per-account post limits
        // come from.
        return new ObjectStore(RoomOptions.From(config), history, store, _clock, NullLogger<ObjectStore>.Instance,
            new AccountLimits(config));
    }

    /// <summary>The node's ObjectSync over its own store, as a peer protocol.</summary>
    private IPeerProtocol Syncing(PeerLinkTests.TestNode node, string name, out ObjectStore objects)
    {
        // Each peer node gets its own store under its own folder name.
        objects = Node(name);
        var ownerships = new RoomOwnerships(new NodeDataPaths(Path.Combine(_root, name)), _clock, NullLogger<RoomOwnerships>.Instance);
        // ObjectSync gets purges backed by an empty device list and deletes backed by an empty
        // service provider; only item exchange between the nodes is checked.
        return new ObjectSync(objects,
            new RoomPurges(objects, new RecordDirectory<UserId, DeviceList>(), ownerships, _clock, NullLogger<RoomPurges>.Instance),
            ownerships,
            new RoomDeletes(objects, ownerships, new ServiceCollection().BuildServiceProvider(), _clock, NullLogger<RoomDeletes>.Instance),
            node.Local);
    }

    private void Close()
    {
        // Disposing then clearing means a second Close, such as Dispose after a test's own Close,
        // disposes nothing twice.
        foreach (var store in _stores)
            store.Dispose();
        _stores.Clear();
    }

    /// <summary>
    /// With no pairs, this builds an empty configuration.
    /// </summary>
    private static IConfiguration Settings(params (string Key, string Value)[] values) =>
        new ConfigurationBuilder().AddInMemoryCollection(values.Select(v => KeyValuePair.Create(v.Key, (string?)v.Value))).Build();

    private static List<byte[]> Read(ObjectStore objects, SealedObjectId room, int pageSize = 256)
    {
        List<byte[]> read = [];
        // Starts at position 0 and follows each page's next position until a page comes back
        // empty. For example, six items in pages of 2 take four calls, the last returning none.
        for (ulong from = 0; ;)
        {
            var (items, next) = objects.Page(room, from, pageSize);
            if (items.Count == 0) return read;
            // No page may hold more than pageSize items.
            Assert.True(items.Count <= pageSize);
            read.AddRange(items);
            from = next;
        }
    }

    private static IEnumerable<string> Hex(IEnumerable<byte[]> items) => items.Select(Convert.ToHexString).Order();

    /// <summary>A room as its creator makes it: its id, its first header, and the write key its members sign with.</summary>
    private sealed class TestRoom
    {
        /// <summary>
        /// Me is the creator: its key signs ownership records and the device list. Write is the key
        /// members sign items with.
        /// </summary>
        public SigningKeyPair Me { get; } = SigningKeyPair.Generate();
        public SigningKeyPair Write { get; } = SigningKeyPair.Generate();
        public UserId Creator => new(Me.PublicKey);
        public SealedObjectId Id { get; }
        public byte[] Nonce { get; }
        public byte[] Header { get; }

        public TestRoom()
        {
            // The control key lives only inside the constructor, long enough to make the id and
            // the first header.
            using var control = SigningKeyPair.Generate();
            (Id, Nonce) = SealedObjectId.New(Creator, control.PublicKey);
            // The first header names Write's public key, which is why items signed by Write are
            // accepted and a stranger's are not.
            Header = SealedItem.ForHeader(ObjectHeader.First(Id, control, 0u, Write.PublicKey,
                SealedObjectId.OriginOf(Creator, Nonce))).Encode();
        }

        /// <summary>A sealed message (or state item), signed by the write key or <paramref name="writer"/>, with a node's receipt.</summary>
        public byte[] Item(long sentAt, SigningKeyPair node, bool state = false, SigningKeyPair? writer = null) =>
            new SealedItem(state ? SealedItemType.SignedTimedEncryptedState : SealedItemType.SignedTimedEncrypted, Id,
                    RandomNumberGenerator.GetBytes(16), RandomNumberGenerator.GetBytes(12), RandomNumberGenerator.GetBytes(48))
                { SentAt = sentAt }
                .SignedBy(writer ?? Write).WithReceipt(node).Encode();
    }

    /// <summary>
    /// Starts at the real current time and moves only through Advance; Ms supplies SentAt values
    /// and record times.
    /// </summary>
    internal sealed class Clock : TimeProvider
    {
        private DateTimeOffset _now = DateTimeOffset.UtcNow;
        public long Ms => _now.ToUnixTimeMilliseconds();
        public override DateTimeOffset GetUtcNow() => _now;
        public void Advance(TimeSpan by) => _now += by;
    }
}
