/*
 * Builds one person's client for a test, all in memory. It creates an identity with the cheapest
 * vault settings, connects to the node over a WebSocket and registers the device. It then builds a
 * Messenger and a RoomService over one shared store and starts rooms before the messenger. Until
 * is the polling wait that tests use for effects that travel through the node, and DisposeAsync
 * stops the services before closing the connection and the identity.
 */
using System.Collections.Concurrent;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;

namespace Jaw.Tests.ClientUI;

/// <summary>One person's client against a <see cref="TestNode"/>: identity, connection, messenger
/// and rooms, registered and started the way the app starts them, all in memory.</summary>
sealed class Person : IAsyncDisposable
{
    /// <summary>
    /// Holds a single vault in a field and always reports that persistence was granted.
    /// </summary>
    internal sealed class MemoryKeyStore : IKeyStore
    {
        byte[]? _vault;
        public ValueTask<byte[]?> LoadAsync() => ValueTask.FromResult(_vault);
        public ValueTask SaveAsync(byte[] vault) { _vault = vault; return ValueTask.CompletedTask; }
        public ValueTask DeleteAsync() { _vault = null; return ValueTask.CompletedTask; }
        public ValueTask<bool> RequestPersistenceAsync() => ValueTask.FromResult(true);
    }

    /// <summary>
    /// Keys are compared ordinally, a missing key loads as null, and deleting a missing key does
    /// nothing.
    /// </summary>
    internal sealed class MemoryStore : ILocalStore
    {
        readonly ConcurrentDictionary<string, byte[]> _items = new(StringComparer.Ordinal);
        /// <summary>
        /// Tests that build a second reader over Store, such as ReadMarkers, see whatever the
        /// messenger and rooms saved here.
        /// </summary>
        public ValueTask<byte[]?> LoadAsync(string key) => ValueTask.FromResult(_items.TryGetValue(key, out var v) ? v : null);
        public ValueTask SaveAsync(string key, byte[] data) { _items[key] = data; return ValueTask.CompletedTask; }
        public ValueTask DeleteAsync(string key) { _items.TryRemove(key, out _); return ValueTask.CompletedTask; }
    }

    /// <summary>
    /// The constructor is private, so only StartAsync builds a Person, always connected, registered
    /// and started.
    /// </summary>
    Person(IdentityService identity, NodeConnection connection, Messenger messenger, RoomService rooms, ILocalStore store)
        => (Identity, Connection, Messenger, Rooms, Store) = (identity, connection, messenger, rooms, store);

    public IdentityService Identity { get; }
    public NodeConnection Connection { get; }
    public Messenger Messenger { get; }
    public RoomService Rooms { get; }
    public ILocalStore Store { get; }
    /// <summary>
    /// The ! suppresses the null check; every Person has an identity that was created before the
    /// constructor runs.
    /// </summary>
    public UserId Id => Identity.UserId!;

    public static Task<Person> StartAsync(TestNode node, string name) => StartAsync(node.Endpoint, node.Record.Id, name);

    /// <summary>Someone at home on the node at <paramref name="endpoint"/> (a real node, say); <paramref name="identity"/>
    /// is one made beforehand, or a new one is.</summary>
    public static async Task<Person> StartAsync(Uri endpoint, NodeId node, string name, IdentityService? identity = null)
    {
        // A caller can pass in an identity made earlier, for instance to connect the same person
        // to another node.
        identity ??= await CreateAsync(name);
        var connection = new NodeConnection(new ClientWebSocketConnector());
        // Passing the node id makes the connect fail unless that node answers.
        Assert.True(await connection.ConnectAsync(endpoint, identity.Device!, node));
        // The registration is built with the current time and must be accepted before any service
        // is created.
        var (user, devices) = identity.Device!.BuildRegistration(node, DateTimeOffset.UtcNow);
        Assert.True((await connection.RegisterAsync(user, devices)).Ok);
        // One store per person is shared by the messenger and rooms, so each person's state stays
        // separate.
        var store = new MemoryStore();
        var messenger = new Messenger(connection, identity, store);
        var rooms = new RoomService(connection, identity, store, messenger);
        // Rooms start before the messenger, and both are started before the Person is returned.
        await rooms.StartAsync();
        await messenger.StartAsync();
        return new Person(identity, connection, messenger, rooms, store);
    }

    /// <summary>A new identity with its first device, kept in memory.</summary>
    public static async Task<IdentityService> CreateAsync(string name)
    {
        // These settings match IdentityServiceTests' Fast, keeping key stretching cheap.
        var identity = new IdentityService(new MemoryKeyStore(), new VaultParameters(MemoryKiB: 8, Iterations: 1, Parallelism: 1));
        await identity.CreateAsync("correct horse battery", name);
        return identity;
    }

    /// <summary>Waits for something another client's post makes true here.</summary>
    public static async Task Until(Func<bool> condition)
    {
        // Only the sleep time is counted, not the time spent in condition. A condition that is
        // already true returns at once. Otherwise the last check happens when waited is 10000 and
        // the exception is thrown at 10050, after 201 sleeps or a little over ten seconds.
        for (var waited = 0; !condition(); waited += 50)
        {
            if (waited > 10_000) throw new TimeoutException("It didn't happen.");
            await Task.Delay(50);
        }
    }

    public async ValueTask DisposeAsync()
    {
        // Rooms and the messenger stop before the connection they use is disposed, and the
        // identity is disposed last.
        Rooms.Stop();
        Messenger.Stop();
        await Connection.DisposeAsync();
        Identity.Dispose();
    }
}
