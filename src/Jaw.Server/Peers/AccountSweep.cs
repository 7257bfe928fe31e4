using Jaw.Core.Bots;
using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Records;
using Jaw.Server.Clients;

namespace Jaw.Server.Peers;

/// <summary>
/// Drops expired accounts: their user, device-list and liveness records, any local profile or bot
/// copy, and their home connections.
/// </summary>
public sealed partial class AccountSweep(
    IServiceProvider services,
    AccountActivity activity,
    HomeUsers homeUsers,
    TimeProvider time,
    ILogger<AccountSweep> logger) : BackgroundService
{
    /// <summary>
    /// How often the sweep runs.
    /// </summary>
    public static readonly TimeSpan Every = TimeSpan.FromMinutes(10);

    private readonly ILogger _logger = logger;

    /// <inheritdoc />
    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        // A timer keeps the cadence; a loop with a plain delay drifts by however long each pass
        // takes.
        using var timer = new PeriodicTimer(Every, time);
        do
        {
            Sweep();
        } while (await timer.WaitForNextTickAsync(stoppingToken));
    }

    /// <summary>
    /// Runs one pass and reports how many accounts it dropped.
    /// </summary>
    public int Sweep()
    {
        // Resolved on every pass rather than held from construction, as AccountActivity does.
        var users = services.GetRequiredService<RecordDirectory<UserId, UserRecord>>();
        var devices = services.GetRequiredService<RecordDirectory<UserId, DeviceList>>();
        var alives = services.GetRequiredService<RecordDirectory<UserId, AccountAlive>>();
        var now = time.GetUtcNow();
        // An account with any one of the three records is a candidate, so orphaned device or
        // liveness records are swept too; the set removes duplicates.
        var accounts = users.All.Select(r => r.Id)
            .Concat(devices.All.Select(r => r.Id))
            .Concat(alives.All.Select(r => r.Id))
            .ToHashSet();
        // Expiry is decided before any removal, so dropping one record type cannot change another
        // account's verdict mid-pass.
        var expired = accounts.Where(id => AccountExpiry.IsExpired(activity.LastUse(id), now)).ToHashSet();
        // Returning here skips removal and logging, so quiet passes leave no log line.
        if (expired.Count == 0)
        {
            return 0;
        }

        users.RemoveWhere(r => expired.Contains(r.Id));
        devices.RemoveWhere(r => expired.Contains(r.Id));
        alives.RemoveWhere(r => expired.Contains(r.Id));
        // Profile and bot stores may be unregistered; GetService returns null and the step is
        // skipped.
        services.GetService<RecordDirectory<UserId, UserProfile>>()?.RemoveWhere(p => expired.Contains(p.Id));
        services.GetService<RecordDirectory<UserId, BotProfile>>()?.RemoveWhere(p => expired.Contains(p.Id));

        foreach (var id in expired)
        {
            // Home connections go last, after every record of the account is gone.
            homeUsers.Remove(id);
        }

        LogExpired(expired.Count);
        return expired.Count;
    }

    /// <summary>
    /// The period in this message is text only; the threshold itself lives in AccountExpiry.
    /// </summary>
    [LoggerMessage(Level = LogLevel.Information, Message = "Dropped {Count} accounts unused for 30 days")]
    private partial void LogExpired(int count);
}
