using Jaw.Core.Identity;
using Jaw.Core.Records;

namespace Jaw.Server.Peers;

/// <summary>
/// Reads an account's last use from the user, device-list and liveness records this node holds.
/// </summary>
public sealed class AccountActivity(IServiceProvider services, TimeProvider time)
{
    // A certificate timestamped further ahead than this is refused.
    private static readonly TimeSpan MaxClockSkew = TimeSpan.FromMinutes(10);

    // Resolved per call.
    private RecordDirectory<UserId, UserRecord> Users => services.GetRequiredService<RecordDirectory<UserId, UserRecord>>();
    private RecordDirectory<UserId, DeviceList> Devices => services.GetRequiredService<RecordDirectory<UserId, DeviceList>>();
    private RecordDirectory<UserId, AccountAlive> Alives => services.GetRequiredService<RecordDirectory<UserId, AccountAlive>>();

    /// <summary>
    /// The latest use across the account's records.
    /// </summary>
    public long? LastUse(UserId user)
    {
        // A missing record contributes null; which issue times count toward last use is
        // AccountExpiry's rule.
        var issued = new[]
        {
            Users.TryGet(user, out var record) ? record.IssuedAt : (long?)null,
            Devices.TryGet(user, out var devices) ? devices.IssuedAt : (long?)null,
            Alives.TryGet(user, out var alive) ? alive.IssuedAt : (long?)null,
        };
        return AccountExpiry.LastUse(issued);
    }

    /// <summary>
    /// Whether a connecting account whose certificate is issued at this time may keep its token.
    /// False when the time lies too far ahead, or when the account has expired even counting this
    /// time as a use.
    /// </summary>
    public bool MayKeep(UserId user, long issuedAt)
    {
        var now = time.GetUtcNow();
        // Compared in Unix seconds: at now = 1000 s the cutoff is 1600 s, so 1601 is refused and
        // 1600 passes.
        if (issuedAt > (now + MaxClockSkew).ToUnixTimeSeconds())
        {
            return false;
        }

        // The presented time counts as a use, so a recent certificate can revive an account whose
        // stored records alone would be expired.
        return !AccountExpiry.IsExpired(AccountExpiry.LastUse([LastUse(user), issuedAt]), now);
    }

    /// <summary>
    /// Whether a connecting account's live certificate may keep its token. False when the account's
    /// device list is known and doesn't name the certificate's device key.
    /// </summary>
    public bool MayKeep(AccountAlive alive)
    {
        ArgumentNullException.ThrowIfNull(alive);
        // With no device list on record the device check is skipped and only the time check
        // applies.
        if (Devices.TryGet(alive.Id, out var devices) && devices is not null
            && devices.Devices.All(c => c.DeviceKey != alive.Device.DeviceKey))
        {
            return false;
        }

        // Passing the device check still leaves the clock-skew and expiry rules.
        return MayKeep(alive.Id, alive.IssuedAt);
    }
}
