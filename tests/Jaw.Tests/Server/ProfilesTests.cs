/*
 * Runs two server nodes joined as peers and drives them through real client connections. The tests
 * check that handles, profiles and pictures, presence, and bot listings written on one node are
 * served on the other, and that bad requests are refused with the right status. AddServices puts
 * the handle, profile, presence and bot services into a container. TwoNodesAsync starts both
 * nodes, links A to B, registers Ana on A and Bo on B, and returns only once B holds Ana's device
 * list. Gossip between nodes arrives late, so most cross-node checks poll through WaitUntil
 * instead of asserting once.
 */
using System.Buffers.Binary;
using Jaw.Client.UI.Identity;
using Jaw.Client.UI.Messaging;
using Jaw.Client.UI.Network;
using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Naming;
using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Bots;
using Jaw.Server.Forwarding;
using Jaw.Server.Naming;
using Jaw.Server.Peers;
using Jaw.Server.Profiles;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Node = Jaw.Tests.Server.ClientEndpointTests.Node;
using static Jaw.Core.Protocol.ProfileMessages;

namespace Jaw.Tests.Server;

// Two nodes on loopback (ClientEndpointTests' Node, joined over /ws/peer) with the handle, profile, presence and bot
// services registered as Program.cs registers them; clients are 005's NodeConnection and ProfileService.
public sealed class ProfilesTests : IAsyncLifetime
{
    // A handle's work, low enough for a test; the node and the clients agree on it.
    private const int Difficulty = 2;
    /// <summary>
    /// Holds the shared node and client helpers; DisposeAsync hands all cleanup to it.
    /// </summary>
    private readonly ClientEndpointTests _clients = new();

    public Task InitializeAsync() => Task.CompletedTask;

    public Task DisposeAsync() => _clients.DisposeAsync();

    /// <summary>The services of this part, as Program.cs registers them.</summary>
    internal static void AddServices(IServiceCollection services, IConfiguration configuration, PeerOptions peerOptions)
    {
        // UserGossip and DeviceListGossip are resolved here but never added, so the container must
        // already hold them. Each IPeerProtocol entry forwards to that same singleton instead of
        // building a second instance.
        services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<UserGossip>());
        services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<DeviceListGossip>());
        // The same handle options object feeds both the registry's rules and the container, so
        // both use one configured difficulty.
        var handleOptions = HandleOptions.From(configuration);
        services.AddSingleton(handleOptions);
        // The registry judges claims by the configured difficulty, the system clock and the peer
        // options' clock skew.
        services.AddSingleton(sp => new HandleRegistry(new HandleRules(handleOptions.Difficulty), TimeProvider.System, peerOptions.MaxClockSkew));
        services.AddSingleton<HandleWitness>();
        services.AddSingleton<WitnessGossip>();
        services.AddSingleton<HandleClaimGossip>();
        services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<HandleClaimGossip>());
        services.AddSingleton<IPeerProtocol>(sp => sp.GetRequiredService<WitnessGossip>());
        services.AddSingleton<HandleClientHandler>();
        var profileOptions = ProfileOptions.From(configuration);
        services.AddSingleton(profileOptions);
        services.AddSingleton(sp =>
        {
            var deviceLists = sp.GetRequiredService<RecordDirectory<UserId, DeviceList>>();
            // User profiles get no expiry (null). Their check looks up the account's device list
            // at the moment a profile is judged, and passes null when the directory has no list
            // for that id.
            return new RecordDirectory<UserId, UserProfile>(profileOptions.MaxUserProfiles, null,
                p => p.IsAuthorizedBy(deviceLists.TryGet(p.Id, out var list) ? list! : null!));
        });
        // Built at registration rather than in a factory, so this one instance is shared. Unlike
        // user profiles, node profiles get an expiry from the peer options' TTL and clock skew.
        services.AddSingleton(new RecordDirectory<NodeId, NodeProfile>(peerOptions.MaxNodeRecords,
            new RecordExpiry(TimeProvider.System, peerOptions.NodeRecordTtl, peerOptions.MaxClockSkew)));
        services.AddSingleton(new RecordDirectory<SealedObjectId, RoomListing>());
        services.AddSingleton<UserProfileGossip>();
        services.AddSingleton<UserProfileV2Gossip>();
        services.AddSingleton<UserProfilePublisher>();
        services.AddSingleton<NodeProfileGossip>();
        services.AddSingleton<NodeProfileV2Gossip>();
        services.AddSingleton<NodeProfilePublisher>();
        // Exposes each listed type again as IPeerProtocol by resolving its concrete singleton. A
        // foreach variable is fresh on every pass, so each lambda resolves its own type rather
        // than the last one in the array.
        foreach (var protocol in new[] { typeof(UserProfileGossip), typeof(UserProfileV2Gossip), typeof(NodeProfileGossip),
                     typeof(NodeProfileV2Gossip), typeof(PicturePeerProtocol), typeof(PresencePeerProtocol),
                     typeof(BotProfileGossip), typeof(UnlistedBotProfileGossip) })
            services.AddSingleton(sp => (IPeerProtocol)sp.GetRequiredService(protocol));
        services.AddSingleton(ForwarderOptions.From(configuration));
        services.AddSingleton<ForwarderIdentity>();
        services.AddSingleton<LocalNodeProfile>();
        services.AddSingleton<PictureStore>();
        services.AddSingleton<PictureRequests>();
        services.AddSingleton<PictureFetcher>();
        services.AddSingleton<PicturePeerProtocol>();
        services.AddSingleton<PeerConnector>();
        services.AddSingleton<PresenceTracker>();
        services.AddSingleton<PresenceQueries>();
        services.AddSingleton<PresencePeerProtocol>();
        services.AddSingleton<ProfileClientHandler>();
        var botOptions = BotOptions.From(configuration);
        services.AddSingleton(botOptions);
        // Bot profiles are capped at the configured MaxProfiles.
        services.AddSingleton(new RecordDirectory<UserId, BotProfile>(botOptions.MaxProfiles));
        services.AddSingleton<BotDirectory>();
        services.AddSingleton<BotProfileGossip>();
        services.AddSingleton<UnlistedBotProfileGossip>();
        services.AddSingleton<BotClientHandler>();
    }

    [Fact]
    public async Task AHandleClaimedOnOneNodeIsResolvedOnAnotherAndATakenOrUnworkedOneIsRefused()
    {
        // Ana is at home on A and Bo on B, and B already holds Ana's device list.
        var (a, b, ana, bo) = await TwoNodesAsync();
        // The claim is worked at the same difficulty the nodes require, so A accepts it.
        var claim = await HandleClaim.CreateAsync(ana.Who.Identity!, "mia", Difficulty, DateTimeOffset.UtcNow);
        Assert.True((await ana.Connection.ClaimHandleAsync(claim)).Ok);

        // B backs it too once the claim reaches it, so B's answer carries both witnesses' statements (the client checks).
        await WaitUntil(async () => (await bo.Connection.QueryHandleAsync("mia")).Handle is { State: HandleState.Confirmed } r
            && r.Holder!.Id == ana.Who.UserId && r.Backing == 2);
        // Querying by Ana's user id string works the reverse way and returns the handle she holds.
        Assert.Equal("mia", (await bo.Connection.QueryHandleAsync(ana.Who.UserId!.ToString())).Handle!.Holder!.Handle);

        // "rnia" renders as "mia": the same key, so as taken as the name itself.
        foreach (var name in new[] { "mia", "rnia" })
        {
            // Each rival claim is properly worked, so its refusal comes only from the name already
            // being Ana's.
            var rival = await HandleClaim.CreateAsync(bo.Who.Identity!, name, Difficulty, DateTimeOffset.UtcNow);
            Assert.Equal(ClientStatus.Refused, (await bo.Connection.ClaimHandleAsync(rival)).Status);
        }
        // Zero work falls below the nodes' difficulty of 2, so the request is rejected as
        // malformed rather than refused.
        var unworked = await HandleClaim.CreateAsync(bo.Who.Identity!, "bo_", 0, DateTimeOffset.UtcNow);
        Assert.Equal(ClientStatus.BadRequest, (await bo.Connection.ClaimHandleAsync(unworked)).Status);
        // B's own witness still reports "bo_" as free, so a rejected claim leaves no trace behind.
        Assert.Equal(HandleState.Free, b.Get<HandleWitness>().Status("bo_", Difficulty).State);
    }

    [Fact]
    public async Task AProfileAndPicturePublishedOnOneNodeAreSeenByAUserOfAnother()
    {
        var (_, _, ana, bo) = await TwoNodesAsync();
        var picture = Png(1);
        // SaveAsync returns null on success; the picture bytes go up along with the profile.
        Assert.Null(await new ProfileService(ana.Connection, ana.Who, null).SaveAsync("Ana", "Out sailing", 0, picture, false));

        // Polls B until exactly one profile for Ana comes back carrying the new status, which
        // shows the gossip has arrived.
        await WaitUntil(async () => (await bo.Connection.GetProfilesAsync([ana.Who.UserId!], [])).Users is [{ } p]
            && p.StatusMessage == "Out sailing");
        var profile = (await bo.Connection.GetProfilesAsync([ana.Who.UserId!], [])).Users[0];
        // The picture is fetched through the reference in the profile, with Ana's key as owner,
        // and must match the uploaded bytes exactly.
        Assert.Equal(picture, await bo.Connection.GetPictureAsync(profile.Picture!, ana.Who.UserId!.Key, ownerIsNode: false));

        // Not a picture; a picture from a session with no account here; a profile signed by a key the account's device
        // list doesn't name.
        Assert.Equal(ClientStatus.Refused, (await ana.Connection.PutPictureAsync([1, 2, 3])).Status);
        // Ana's device opens a session on B without ever registering there.
        var stranger = await _clients.ConnectAsync(bo.Node, ana.Who.Device!);
        Assert.Equal(ClientStatus.NotRegistered, (await stranger.PutPictureAsync(Png(2))).Status);
        using var unlisted = Jaw.Core.Crypto.SigningKeyPair.Generate();
        // The sequence is one past the stored profile, so the refusal comes from the unlisted
        // signing key rather than from a stale sequence.
        var unauthorized = UserProfile.CreateV2(unlisted, ana.Who.UserId!, "Not Ana", "", 0, null, ProfileDetails.None,
            profile.Sequence + 1, DateTimeOffset.UtcNow);
        Assert.Equal(ClientStatus.Refused, (await bo.Connection.PublishUserProfileAsync(unauthorized)).Status);
    }

    [Fact]
    public async Task PresenceSetOnOneClientIsSeenByAContactOnAnotherNodeAndItsEndIsPushed()
    {
        var (_, _, ana, bo) = await TwoNodesAsync();
        // B's answer is read once with no polling, straight after A accepts the choice.
        Assert.True((await ana.Connection.SetPresenceAsync(PresenceChoice.Busy)).Ok);
        Assert.Equal(Availability.Busy, Assert.Single(await bo.Connection.GetPresenceAsync([ana.Who.UserId!])).Value);

        // RunContinuationsAsynchronously keeps the awaiting test code off the thread that raises
        // PresencePushed. TrySetResult lets later pushes pass without throwing.
        var pushed = new TaskCompletionSource<Availability>(TaskCreationOptions.RunContinuationsAsynchronously);
        bo.Connection.PresencePushed += entries => pushed.TrySetResult(entries.Single(e => e.Key == ana.Who.UserId).Value);
        // Ana leaving A is what B must push to Bo as Offline, within 10 seconds.
        await ana.Connection.DisconnectAsync();
        Assert.Equal(Availability.Offline, await pushed.Task.WaitAsync(TimeSpan.FromSeconds(10)));
        // Once she is gone, B reports a positive last-seen value for her.
        Assert.True(Assert.Single(await bo.Connection.GetLastSeenAsync([ana.Who.UserId!])).Value > 0);
    }

    [Fact]
    public async Task ABotPublishedOnOneNodeIsFoundInTheDirectoryOfAnotherAndOnlyAnOwnerFeaturesIt()
    {
        // ownerOfB names Bo as an owner of node B; A has no owner.
        var (_, b, ana, bo) = await TwoNodesAsync(ownerOfB: true);
        using var listedKey = Jaw.Core.Crypto.SigningKeyPair.Generate();
        using var unlistedKey = Jaw.Core.Crypto.SigningKeyPair.Generate();
        var listed = Bot(listedKey, "Echo", listed: true);
        var unlisted = Bot(unlistedKey, "Echo Hidden", listed: false);
        Assert.True((await ana.Connection.PublishBotProfileAsync(listed)).Ok);
        Assert.True((await ana.Connection.PublishBotProfileAsync(unlisted)).Ok);
        // Renaming a profile after BotProfile.Create signed it gives a record that no longer
        // matches what was signed, and A answers BadRequest.
        Assert.Equal(ClientStatus.BadRequest, (await ana.Connection.PublishBotProfileAsync(listed with { Name = "Forged" })).Status);

        // Fetching the unlisted bot by id shows it reached B, and a search count of one shows the
        // listed bot did too.
        await WaitUntil(async () => (await bo.Connection.GetBotProfileAsync(unlisted.Id)) is not null
            && (await bo.Connection.SearchBotsAsync("echo")).Count == 1);
        // "Echo Hidden" also contains "echo", yet only the listed bot comes back from search.
        Assert.Equal(listed.Id, Assert.Single(await bo.Connection.SearchBotsAsync("echo")).Id);
        // B's own directory, asked with a null query, holds only the listed bot.
        Assert.Equal(listed.Id, Assert.Single(b.Get<BotDirectory>().Search(null)).Id);

        // Bo owns B; Ana, on A, owns nothing.
        Assert.Equal(ClientStatus.Refused, (await ana.Connection.PinBotAsync(listed.Id, true)).Status);
        // Even an owner is refused when pinning an unlisted bot.
        Assert.Equal(ClientStatus.Refused, (await bo.Connection.PinBotAsync(unlisted.Id, true)).Status);
        Assert.True((await bo.Connection.PinBotAsync(listed.Id, true)).Ok);
        Assert.Equal(listed.Id, Assert.Single(await bo.Connection.FeaturedBotsAsync()).Id);
    }

    private sealed record Client(IdentityService Who, NodeConnection Connection, Node Node);

    /// <summary>Nodes A and B joined as peers; Ana at home on A, Bo on B.</summary>
    private async Task<(Node A, Node B, Client Ana, Client Bo)> TwoNodesAsync(bool ownerOfB = false)
    {
        // Both identities exist before the nodes start, so Bo's id can go into B's settings.
        var (ana, _) = await _clients.CreateAsync("Ana");
        var (bo, _) = await _clients.CreateAsync("Bo");
        // Each node gets the test difficulty, and B can also get Bo's user id under Jaw:Owners.
        // With no owner, that key is given a null value.
        Dictionary<string, string?> Settings(IdentityService? owner) => new()
        {
            ["Jaw:Handles:Difficulty"] = Difficulty.ToString(),
            ["Jaw:Owners"] = owner?.UserId!.ToString(),
        };
        var a = await _clients.StartAsync(Settings(null), "a");
        var b = await _clients.StartAsync(Settings(ownerOfB ? bo : null), "b");
        // The nodes are linked before anyone registers, so the account records Ana publishes on A
        // can travel to B.
        await a.ConnectAsync(b);
        // Ana joins A before Bo joins B, in tuple order.
        var joined = (a, b, await JoinAsync(ana, a), await JoinAsync(bo, b));
        // Ana's account records reach B over the peer link, and with them her home node and her devices.
        await WaitUntil(() => Task.FromResult(b.Get<RecordDirectory<UserId, DeviceList>>().TryGet(ana.UserId!, out _)));
        return joined;
    }

    private async Task<Client> JoinAsync(IdentityService who, Node node)
    {
        var connection = await _clients.ConnectAsync(node, who.Device!);
        // The client holds handle claims and answers to the same difficulty of 2 as the nodes.
        connection.MinimumHandleDifficulty = Difficulty;
        Assert.True((await ClientEndpointTests.RegisterAsync(connection, who, node)).Ok);
        return new Client(who, connection, node);
    }

    /// <summary>
    /// The bot's id is its signing key's public key, and Create signs the fields with that key.
    /// Sequence 1 marks the first version.
    /// </summary>
    private static BotProfile Bot(Jaw.Core.Crypto.SigningKeyPair key, string name, bool listed) => BotProfile.Create(new BotProfile
    {
        Id = new UserId(key.PublicKey), Name = name, Description = "Says it back.", Listed = listed,
        Sequence = 1, IssuedAt = DateTimeOffset.UtcNow.ToUnixTimeSeconds(),
    }, key);

    /// <summary>A 128 × 128 PNG as the picture checks read one (chunks, not pixels); <paramref name="seed"/> varies its bytes.</summary>
    private static byte[] Png(byte seed)
    {
        // IHDR data is 13 bytes. Width and height are 128 as big-endian 32-bit values, bit depth
        // is 8 at offset 8, and the rest stay zero.
        var header = new byte[13];
        BinaryPrimitives.WriteUInt32BigEndian(header, 128);
        BinaryPrimitives.WriteUInt32BigEndian(header.AsSpan(4), 128);
        header[8] = 8;
        // The fixed eight-byte PNG signature comes first, then IHDR, an IDAT whose first byte is
        // the seed, and an empty IEND. Seeds 1 and 2 give pictures that differ only in that byte.
        return [0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A, .. Chunk("IHDR", header), .. Chunk("IDAT", [seed, 1, 2, 3]), .. Chunk("IEND", [])];

        static byte[] Chunk(string type, byte[] data)
        {
            // The layout is a 4-byte big-endian length, a 4-byte type, the data, then 4 bytes left
            // zero where PNG keeps a checksum. IHDR's chunk, for example, is 12 + 13 = 25 bytes.
            var chunk = new byte[12 + data.Length];
            BinaryPrimitives.WriteUInt32BigEndian(chunk, (uint)data.Length);
            System.Text.Encoding.ASCII.GetBytes(type).CopyTo(chunk, 4);
            data.CopyTo(chunk, 8);
            return chunk;
        }
    }

    private static async Task WaitUntil(Func<Task<bool>> condition)
    {
        // The condition runs at once and then every 100 ms. A failure with waited at 10,000 stops
        // the test, so there are at most 101 checks over about ten seconds plus their own run
        // time.
        for (var waited = 0; !await condition(); waited += 100)
        {
            Assert.True(waited < 10_000, "Timed out.");
            await Task.Delay(100);
        }
    }
}
