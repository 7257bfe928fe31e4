using System.Collections.Concurrent;

namespace Jaw.Server.Profiles;

/// <summary>
/// The fetches a profile has handed out and is waiting for.
/// <para>
/// A picture is requested by the hash a profile names. A request nobody answers is given up
/// on at the caller's timeout.
/// </para>
/// </summary>
public sealed class PictureRequests
{
    private readonly ConcurrentDictionary<string, TaskCompletionSource<byte[]>> _pending = new();

    // How many requests may wait at a time, so the map of them stays bounded.
    private const int MaxPending = 128;

    /// <summary>
    /// Records a fetch about to be sent and returns the task its answer wakes. Many profiles
    /// may share one fetch.
    /// </summary>
    /// <returns>The task, or null when too many fetches are already waiting.</returns>
    public Task<byte[]>? Expect(byte[] hash)
    {
        // Every method keys by Convert.ToHexString, so the same hash always meets the same entry.
        var name = Convert.ToHexString(hash);
        // A hash that is already pending is joined even at the limit, since it adds no entry.
        if (_pending.Count >= MaxPending && !_pending.ContainsKey(name))
        {
            return null;
        }

        // Continuations run asynchronously, so Complete's caller does not run the waiters' code
        // inline.
        return _pending.GetOrAdd(name, static _ => new TaskCompletionSource<byte[]>(
            TaskCreationOptions.RunContinuationsAsynchronously)).Task;
    }

    /// <summary>Whether anything is waiting for this picture: only what was asked for is kept.</summary>
    public bool IsExpected(byte[] hash) => _pending.ContainsKey(Convert.ToHexString(hash));

    /// <summary>Wakes whoever is waiting for this picture.</summary>
    public void Complete(byte[] hash, byte[] image)
    {
        // Completing does not remove the entry. Until Forget, a later Expect for this hash gets
        // the finished task and the slot stays taken.
        if (_pending.TryGetValue(Convert.ToHexString(hash), out var waiting))
        {
            waiting.TrySetResult(image);
        }
    }

    /// <summary>Stops asking, on success or when the timeout ends it.</summary>
    public void Forget(byte[] hash)
    {
        _pending.TryRemove(Convert.ToHexString(hash), out _);
    }
}
