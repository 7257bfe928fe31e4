using Jaw.Core.Identity;
using Jaw.Core.Objects;
using Jaw.Core.Protocol;
using static Jaw.Core.Protocol.ProfileMessages;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Peers;

namespace Jaw.Server.Profiles;

/// <summary>
/// Finds and recovers a picture on the network -- the pull path. Tries the local
/// <see cref="PictureStore"/> first, then asks candidate hosts -- the owner's plus
/// the hosts of any listed room whose picture it is -- until one answers or none do.
/// Each candidate is reached over a live link when there is one, otherwise dialed
/// and asked. This is what lets a picture spread: a reader pulls it from any host in
/// the news, not just the owner (joint hosting).
/// </summary>
public sealed class PictureFetcher
{
    PictureStore store;
    PictureRequests requests;
    PeerManager manager;
    PeerConnector connector;
    LocalNode local;
    RecordDirectory<UserId, UserRecord> users;
    RecordDirectory<SealedObjectId, RoomListing> listings;

    const int MaxHosts = 4;

    public PictureFetcher(
        PictureStore store,
        PictureRequests requests,
        PeerManager manager,
        PeerConnector connector,
        LocalNode local,
        RecordDirectory<UserId, UserRecord> users,
        RecordDirectory<SealedObjectId, RoomListing> listings)
    {
        this.store = store;
        this.requests = requests;
        this.manager = manager;
        this.connector = connector;
        this.local = local;
        this.users = users;
        this.listings = listings;
    }

    /// <summary>
    /// Recovers the picture the request names, or <c>null</c> when neither the store
    /// nor any candidate host has it within the timeout. Candidates are the owner's
    /// home nodes and, set aside that, the hosts of any listed room whose picture this
    /// is -- every host of a news room seeds its picture, so any of them can answer.
    /// </summary>
    public async Task<byte[]> FetchAsync(PictureRequest request, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(request);

        // Already here -- the common case after the first pull, a room's picture
        // now seeded by every host.
        byte[] stored = store.Get(request.Hash);
        if (stored is not null)
        {
            return stored;
        }

        // The owner first, then -- when the owner is a user -- every host of a room
        // listed under this picture. Joint hosting: each of those hosts seeds it, so
        // asking them recovers it where the user's own hosts are gone.
        IReadOnlyList<NodeId> hosts = request.OwnerIsNode
            ? [new NodeId(request.Owner)]
            : users.TryGet(new UserId(request.Owner), out UserRecord owner) && owner is not null
                ? owner.HomeNodes
                : Array.Empty<NodeId>();

        if (!request.OwnerIsNode)
        {
            var fromListings = new List<NodeId>();

            fromListings.AddRange(hosts.Concat(listings.All
                .Where(l =>
                {
                    var p = l.Picture;

                    // Compares hash bytes by content, since the listing and the request hold
                    // separate arrays.
                    return p is not null && p.Hash.AsSpan().SequenceEqual(request.Hash);
                })
                .SelectMany(l => l.Hosts))
                .Distinct());

            // Owner's hosts come first and repeats are dropped, so each host is asked once and the
            // owner's hosts survive the cap below.
            hosts = new List<NodeId>(fromListings.ToList());
        }

        // Among them, those to ask -- not this device -- capped.
        var hostsList = new List<NodeId>();

        hostsList.AddRange(hosts
            .Where(h =>
            {
                // This device is left out; its store was already checked above.
                return h != local.Identity.Id;
            })
            .Take(8));

        hosts = new List<NodeId>(hostsList.ToList());

        // Nobody to ask, for example an unknown owner with no listed room, or this device as the
        // only host.
        if (hosts.Count == 0)
        {
            return null;
        }

        // Register the wait before asking, so a fast reply is never missed.
        var expected = requests.Expect(request.Hash);

        // Without a registered wait no reply could reach this call, so asking would be pointless.
        if (expected is null)
        {
            return null;
        }

        var want = new Frame(FrameType.PictureWant, 0u, request.Hash);

        foreach (NodeId host in hosts)
        {
            if (!manager.TrySend(host, want))
            {
                // Not awaited, so a slow dial never holds up the others; the first reply from any
                // host ends the wait.
                _ = DialAndSendAsync(host, want);
            }
        }

        try
        {
            return await expected.WaitAsync(store.Options.PictureFetchTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            // A timeout means "not found" and returns null, while cancellation still throws.
            return null;
        }
        finally
        {
            // Runs on success, timeout and cancellation alike, so no wait stays registered for
            // this hash.
            requests.Forget(request.Hash);
        }
    }

    async Task DialAndSendAsync(NodeId host, Frame want)
    {
        // The dial is not tied to the caller's token and may finish after the fetch has returned.
        bool dialed = await connector.EnsureConnectedAsync(host, CancellationToken.None);

        if (dialed)
        {
            manager.TrySend(host, want);
        }
    }
}
