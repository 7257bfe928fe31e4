using Jaw.Core.Files;
using Jaw.Core.Protocol;
using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Storage.Files;

/// <summary>
/// How much file space a node gives and for how long it keeps what it was given: the budgets an owner may change over
/// the client session (<see cref="NodeSettingsMessages.Budgets"/>; these are the values a node runs on until one does)
/// and how long a piece is held. Sizes are bytes, 0 for no limit. Keys are Jaw:Storage:Files:* in config.json.
/// </summary>
public sealed class FileStorageOptions
{
    /// <summary>Most bytes of pieces this node's accounts may store, together; when full the oldest go first.</summary>
    public long Bytes { get; init; } = 20L * 1024 * 1024 * 1024;

    /// <summary>Most bytes of pieces one account may store.</summary>
    public long BytesPerUser { get; init; } = 2L * 1024 * 1024 * 1024;

    /// <summary>Whether <see cref="Bytes"/> is shared out equally among the accounts at home here instead of
    /// <see cref="BytesPerUser"/>.</summary>
    public bool ShareEqually { get; init; }

    /// <summary>The largest file this node takes pieces of.</summary>
    public long MaxFileBytes { get; init; } = FileAttachment.MaxFileSize;

    /// <summary>Most bytes of pieces fetched from other nodes this node keeps; when full the oldest go first.</summary>
    public long RemoteBytes { get; init; } = 2L * 1024 * 1024 * 1024;

    /// <summary>How long a piece of a file smaller than <see cref="LargeFileBytes"/> is held after it was last stored.</summary>
    public TimeSpan Retention { get; init; } = TimeSpan.FromDays(90);

    /// <summary>How long a piece of a larger file, or one fetched from another node, is held.</summary>
    public TimeSpan LargeFileRetention { get; init; } = TimeSpan.FromDays(14);

    /// <summary>The file size from which the shorter <see cref="LargeFileRetention"/> holds.</summary>
    public long LargeFileBytes { get; init; } = 25L * 1024 * 1024;

    /// <summary>How long a piece asked of other nodes is waited for.</summary>
    public TimeSpan FetchTimeout { get; init; } = TimeSpan.FromSeconds(20);

    /// <summary>The budgets as an owner sees them; the history ones are not this store's and stay 0.</summary>
    public NodeSettingsMessages.Budgets Budgets => new(0, Bytes, BytesPerUser, ShareEqually, MaxFileBytes, RemoteBytes, 0);

    /// <summary>Takes the configured values; sizes below zero count as 0 (no limit), durations that are missing or
    /// not positive keep the defaults above.</summary>
    public static FileStorageOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection("Jaw:Storage:Files");
        var defaults = new FileStorageOptions();
        TimeSpan Positive(string key, TimeSpan fallback) =>
            section.GetValue(key, fallback) is var value && value > TimeSpan.Zero ? value : fallback;
        return new FileStorageOptions
        {
            Bytes = Math.Max(0, section.GetValue(nameof(Bytes), defaults.Bytes)),
            BytesPerUser = Math.Max(0, section.GetValue(nameof(BytesPerUser), defaults.BytesPerUser)),
            ShareEqually = section.GetValue(nameof(ShareEqually), defaults.ShareEqually),
            MaxFileBytes = Math.Max(0, section.GetValue(nameof(MaxFileBytes), defaults.MaxFileBytes)),
            RemoteBytes = Math.Max(0, section.GetValue(nameof(RemoteBytes), defaults.RemoteBytes)),
            Retention = Positive(nameof(Retention), defaults.Retention),
            LargeFileRetention = Positive(nameof(LargeFileRetention), defaults.LargeFileRetention),
            LargeFileBytes = Math.Max(0, section.GetValue(nameof(LargeFileBytes), defaults.LargeFileBytes)),
            FetchTimeout = Positive(nameof(FetchTimeout), defaults.FetchTimeout),
        };
    }
}
