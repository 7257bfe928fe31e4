using System.Collections.Concurrent;

namespace Jaw.Server.Storage.Files;

/// <summary>
/// The pieces this node has asked other nodes for and is waiting for, by hash. A piece nobody sends is given up on at
/// the fetcher's timeout; only pieces asked for are taken from a peer.
/// </summary>
public sealed class PieceRequests
{
    // How many pieces may be awaited at a time, so the map of them stays bounded.
    private const int MaxPending = 256;

    private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> _pending = new();

    /// <summary>Records a fetch about to be sent and returns the task its answer wakes; clients asking for the same
    /// piece share one fetch.</summary>
    /// <returns>The task, or null when too many fetches are waiting already.</returns>
    public Task<byte[]>? Expect(byte[] hash)
    {
        var name = Convert.ToHexString(hash);
        if (_pending.Count >= MaxPending && !_pending.ContainsKey(name))
            return null;
        return _pending.GetOrAdd(name, static _ => new TaskCompletionSource<byte[]>(
            TaskCreationOptions.RunContinuationsAsynchronously)).Task;
    }

    /// <summary>Whether anything is waiting for this piece.</summary>
    public bool IsExpected(byte[] hash) => _pending.ContainsKey(Convert.ToHexString(hash));

    /// <summary>Wakes whoever is waiting for this piece.</summary>
    public void Complete(byte[] hash, byte[] piece)
    {
        if (_pending.TryGetValue(Convert.ToHexString(hash), out var waiting))
            waiting.TrySetResult(piece);
    }

    /// <summary>Stops waiting, on an answer or at the timeout.</summary>
    public void Forget(byte[] hash) => _pending.TryRemove(Convert.ToHexString(hash), out _);
}
