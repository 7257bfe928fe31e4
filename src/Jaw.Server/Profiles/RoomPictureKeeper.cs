using Jaw.Core.Objects;
using Jaw.Core.Profiles;
using static Jaw.Core.Protocol.ProfileMessages;
using Jaw.Core.Records;
using Jaw.Core.Rooms;
using Jaw.Server.Objects;
using Microsoft.Extensions.Hosting;

namespace Jaw.Server.Profiles;

/// <summary>
/// Keeps the banners of the rooms this node hosts: a listing mentions a picture hash, and
/// picture bytes otherwise arrive only in answer to a question some client happened to ask.
/// Every minute the keeper walks the listings of hosted rooms and asks the PictureFetcher for
/// banners that are not stored here yet.
/// </summary>
public sealed class RoomPictureKeeper : BackgroundService
{
    /// <summary>
    /// Banners the keeper asks for per round: it wakes up every minute, so a backlog drains
    /// over rounds instead of one minute's traffic being unbounded.
    /// </summary>
    public const int MaxPerRound = 8;

    private readonly PictureStore store;
    private readonly PictureFetcher fetcher;
    private readonly RecordDirectory<SealedObjectId, RoomListing> listings;
    private readonly ObjectStore rooms;
    private readonly TimeProvider time;

    public RoomPictureKeeper(
        PictureStore store,
        PictureFetcher fetcher,
        RecordDirectory<SealedObjectId, RoomListing> listings,
        ObjectStore rooms,
        TimeProvider time)
    {
        this.store = store;
        this.fetcher = fetcher;
        this.listings = listings;
        this.rooms = rooms;
        this.time = time;
    }

    /// <summary>
    /// One round: up to <see cref="MaxPerRound"/> banners of rooms this node hosts that are not
    /// stored here. Returns how many of them were fetched.
    /// </summary>
    public async Task<int> KeepAsync(CancellationToken cancellationToken)
    {
        // Take stops the scan once 8 matches are found, so a backlog of 20 missing banners takes
        // three rounds (8, 8, 4).
        var missing = listings.All
            .Where(l => l.Picture is { } pic && rooms.IsHosted(l.Id) && !store.Has(pic))
            .Take(MaxPerRound)
            .ToList();
        int fetched = 0;
        foreach (var listing in missing)
        {
            // The listing's publisher key is passed with the hash; the null-forgiving operator
            // relies on the Where filter above.
            var request = new PictureRequest(listing.Picture!.Hash, listing.PublishedBy.Key, false);
            // Fetches run one after another, so a round lasts as long as its slow fetches
            // combined.
            bool ok = await fetcher.FetchAsync(request, cancellationToken) is not null;
            if (ok)
                fetched++;
        }
        return fetched;
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        using PeriodicTimer timer = new(TimeSpan.FromMinutes(1), time);
        try
        {
            // The first round runs one minute after start, not at start.
            while (await timer.WaitForNextTickAsync(stoppingToken))
                await KeepAsync(stoppingToken);
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
        }
    }
}
