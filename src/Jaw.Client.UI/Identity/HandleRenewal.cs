using Jaw.Client.UI.Network;
using Jaw.Core.Naming;
using Jaw.Core.Protocol;
namespace Jaw.Client.UI.Identity;

/// <summary>Renews an own handle once its claim is at least <see cref="HandleRenewal.DueAfter"/> old. The renewal claim is
/// built before anything is sent, so a failure while building it leaves the network untouched.</summary>
public static class HandleRenewal {
    /// <summary>How old the current claim (by its signed issue time) must be before a renewal is sent.</summary>
    public static readonly TimeSpan DueAfter = TimeSpan.FromDays(30);
    /// <summary>Renews our handle if it is due; returns whether a renewal was accepted. The handle is read back from the node
    /// (<see cref="HandleMessages.Result.Holder"/>) and re-claimed with a difficulty no lower than the recorded one or the node's minimum.</summary>
    public static async Task<bool> RenewIfDueAsync(NodeConnection connection, IdentityService identity, CancellationToken cancellationToken = default) {
        ArgumentNullException.ThrowIfNull(connection);
        ArgumentNullException.ThrowIfNull(identity);
        LocalDevice? device = identity.Device;
        // Returns false without querying when there is no device identity or the connection is not
        // yet registered, so nothing is sent in that state.
        if (device is null || !device.HasIdentity || connection.State != ConnectionState.Registered) return false;
        HandleMessages.Result? recorded = (await connection.QueryHandleAsync(device.UserId.ToString())).Handle;
        HandleClaim? holder = recorded?.Holder;
        // The renewal is only due once the signed issue time is at least DueAfter old, e.g. a
        // claim issued 29 days ago is skipped and one issued 31 days ago is renewed.
        if (recorded is null || holder is null || holder.Id != device.UserId || recorded.State is HandleState.Free
            || DateTimeOffset.UtcNow - DateTimeOffset.FromUnixTimeSeconds(holder.IssuedAt) < DueAfter) return false;            // not mine, not found, or not yet due
        // Taking the larger value keeps the renewal from falling below either the recorded
        // difficulty or the node's current minimum.
        int difficulty = Math.Max(recorded.Difficulty, connection.MinimumHandleDifficulty);
        HandleClaim renewal = await HandleClaim.CreateAsync(device.Identity, holder.Handle, difficulty,
            DateTimeOffset.UtcNow, () => Task.Delay(1), cancellationToken: cancellationToken);
        return (await connection.ClaimHandleAsync(renewal)).Ok;                  // built before we write
    }
}
