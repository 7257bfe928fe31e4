using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Server.Peers;

namespace Jaw.Server.Storage.Files;

/// <summary>
/// Finds a piece for a client: this node's own copy when it holds one, otherwise it asks the hosts the file's
/// attachment names (<see cref="FilePeerProtocol"/>), over a live link or a new dial to each, and the first to answer
/// with the right bytes wins. What comes back is kept for a while (<see cref="PieceStore.PutRemote"/>).
/// </summary>
public sealed class PieceFetcher(PieceStore store, PieceRequests requests, PeerManager peers, PeerConnector connector,
    LocalNode local)
{
    /// <summary>The piece, or null when neither this node nor any host had it within the fetch timeout.</summary>
    public async Task<byte[]?> FetchAsync(byte[] hash, IReadOnlyList<NodeId> hosts, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(hash);
        ArgumentNullException.ThrowIfNull(hosts);
        if (store.Get(hash) is { } held)
            return held;
        var ask = hosts.Where(h => h != local.Identity.Id).Distinct().ToList();
        if (ask.Count == 0)
            return null;
        // The wait is in place before anything is asked, so a fast answer isn't missed.
        var expected = requests.Expect(hash);
        if (expected is null)
            return null;
        var want = new Frame(FrameType.PieceWant, body: hash);
        foreach (var host in ask)
        {
            if (!peers.TrySend(host, want))
                _ = DialAndSendAsync(host, want);
        }
        try
        {
            return await expected.WaitAsync(store.Options.FetchTimeout, cancellationToken);
        }
        catch (TimeoutException)
        {
            return null;
        }
        finally
        {
            requests.Forget(hash);
        }
    }

    /// <summary>Dials the host and asks once it is up; a dial others share outlives this fetch.</summary>
    private async Task DialAndSendAsync(NodeId host, Frame want)
    {
        if (await connector.EnsureConnectedAsync(host, CancellationToken.None))
            peers.TrySend(host, want);
    }
}
