using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;

using Jaw.Core.Protocol;
using Jaw.Server.Persistence;

using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Clients;

/// <summary>
///     Lets the owners change the per-device limits (how many items a device's mailbox keeps,
///     how many bytes, how long they are kept) from the app rather than from the configuration file.
/// </summary>
/// <remarks>
///     The limits live in the shared mailbox options, which this object changes under a lock.
///     A setting that is set in the configuration is fixed, and a change to it is ignored.
/// </remarks>
public sealed partial class MailboxSettings
{
    /// <summary>
    ///     The settings kept in the data directory.
    /// </summary>
    public const string FileName = "mailbox-settings.json";

    /// <summary>
    ///     The keys that the configuration carries: the setting's name and its configuration path.
    /// </summary>
    private static readonly (string key, string path)[] Keys =
    [
        (key: "ItemsPerDevice", path: "Jaw:Mailboxes:MaxItemsPerDevice"),
        (key: "BytesPerDevice", path: "Jaw:Mailboxes:MaxBytesPerDevice"),
        (key: "Retention", path: "Jaw:Mailboxes:Retention")
    ];

    /// <summary>
    ///     The defaults of the options, so the default limits match a fresh install.
    /// </summary>
    private static readonly MailboxOptions Defaults = new();

    /// <summary>
    ///     The limits that a fresh server has.
    /// </summary>
    public static MailboxSettingsMessages.Limits Default { get; } = new(
        Defaults.MaxItemsPerDevice,
        Defaults.MaxBytesPerDevice,
        Defaults.Retention);

    /// <summary>
    ///     The options that this object keeps in step with.
    /// </summary>
    private readonly MailboxOptions options;

    /// <summary>
    ///     The per-device mailboxes, which show how much of each allowance the devices use.
    /// </summary>
    private readonly Mailboxes mailboxes;

    /// <summary>
    ///     Where the data directory is.
    /// </summary>
    private readonly NodeDataPaths paths;

    /// <summary>
    ///     Where this settings' messages about the saved file go.
    /// </summary>
    private readonly ILogger<MailboxSettings> logger;

    /// <summary>
    ///     Guards the mailbox options, which many places read and one place changes.
    /// </summary>
    private readonly Lock _lock = new();

    /// <param name="options">The mailbox options that these keep in step with.</param>
    /// <param name="mailboxes">The per-device mailboxes, for showing how much of each allowance is used.</param>
    /// <param name="paths">The data directory's paths.</param>
    /// <param name="configuration">The settings, for telling which limits are fixed by them.</param>
    /// <param name="logger">Gets this settings' messages about the saved file.</param>
    public MailboxSettings(
        MailboxOptions options,
        Mailboxes mailboxes,
        NodeDataPaths paths,
        IConfiguration configuration,
        ILogger<MailboxSettings> logger)
    {
        this.options = options;
        this.mailboxes = mailboxes;
        this.paths = paths;
        this.logger = logger;

        // Each key is a setting's name. Change and Apply look those names up with nameof on the
        // Limits properties, so a key must match its property name exactly or that setting is
        // never treated as fixed. A path counts as set whenever the configuration returns any
        // value for it, including an empty string.
        Fixed = [
            .. Keys.Where(predicate: k => configuration[k.path] is not null).Select(selector: k => k.key)
        ];
    }

    /// <summary>
    ///     The file that the settings are kept in.
    /// </summary>
    public string FilePath => Path.Combine(this.paths.DataDirectory, FileName);

    /// <summary>
    ///     The settings whose limits are fixed by the configuration rather than changed from here.
    /// </summary>
    public IReadOnlyList<string> Fixed { get; }

    /// <summary>
    ///     Takes the limits from the settings that a previous start-up kept, when there are any.
    /// </summary>
    /// <remarks>
    ///     A setting that is set in the configuration keeps that value, as it does everywhere else,
    ///     so a configured limit is not turned aside by a change made before.
    ///     An unreadable file is ignored with a warning and replaced on the next change,
    ///     so a damaged file does not keep the server from starting.
    /// </remarks>
    public void Load()
    {
        // With no file, the options keep their configured or default values.
        if (!File.Exists(this.FilePath))
        {
            return;
        }

        MailboxSettingsMessages.Limits? limits;

        try
        {
            // A file holding only the JSON literal null deserialises to null rather than throwing,
            // which the check below reports as empty. Malformed text or an empty file throws
            // JsonException instead.
            limits = JsonSerializer
                .Deserialize(File.ReadAllText(this.FilePath),
                             MailboxSettingsJson.Default.SavedMailboxLimits)
                ?.ToLimits();
        }
        catch (JsonException ex)
        {
            this.LogUnreadable(this.FilePath, ex.Message);
            return;
        }

        if (limits is null)
        {
            this.LogUnreadable(this.FilePath, "empty");
            return;
        }

        // Saved limits go through the same check as a request from the app, so a hand-edited file
        // cannot bring in limits that Change would refuse.
        var problem = limits.Problem();

        if (problem is not null)
        {
            this.LogUnreadable(this.FilePath, problem);
            return;
        }

        // Apply still skips settings fixed by the configuration, so a saved value never overrides
        // a configured one.
        this.Apply(limits);
        // Integer division and the cast both truncate: 1,572,864 bytes logs as 1536 KB, 1000 bytes
        // as 0 KB, and 90 minutes as 1 h.
        this.LogLoaded(limits.ItemsPerDevice, limits.BytesPerDevice / 1024, ( int )limits.Retention.TotalHours);
    }

    /// <summary>
    ///     Reads the limits that the server is now using.
    /// </summary>
    /// <returns>The limits that new publishes, and the pruning, go by.</returns>
    public MailboxSettingsMessages.Limits Current()
    {
        // Reading the three limits under the lock means they come from one Apply, never half of
        // one change and half of another.
        using var scope = this._lock.EnterScope();

        return new MailboxSettingsMessages.Limits(
            this.options.MaxItemsPerDevice,
            this.options.MaxBytesPerDevice,
            this.options.Retention);
    }

    /// <summary>
    ///     Reads the limits, how much each device's mailbox is holding against them, and which ones are fixed.
    /// </summary>
    /// <returns>What the app shows for the mailbox's limits.</returns>
    public MailboxSettingsMessages.Info Info()
    {
        // Usage is read outside the lock, so the counts and the limits may come from slightly
        // different moments.
        var (devices, bytes) = this.mailboxes.Usage();

        return new MailboxSettingsMessages.Info(this.Current(), Default, devices, bytes, this.Fixed);
    }

    /// <summary>
    ///     Changes the limits that the owners ask for, unless that limit is fixed by the configuration.
    /// </summary>
    /// <param name="wanted">The limits that the owner's app sent.</param>
    /// <returns>
    ///     <c>null</c> when the limits were changed and written to the file, otherwise what is wrong with
    ///     the request.
    /// </returns>
    /// <remarks>
    ///     A setting that is set in the configuration stays what the configuration says, so it is not
    ///     turned aside by a change from the app.
    /// </remarks>
    public string? Change(MailboxSettingsMessages.Limits wanted)
    {
        // A null request is a caller error and throws. A bad value inside a request is returned as
        // text instead.
        ArgumentNullException.ThrowIfNull(wanted);

        var problem = wanted.Problem();

        if (problem is not null)
        {
            return problem;
        }

        var current         = this.Current();
        // A fixed setting keeps the value in force, so the saved file and the log show what is
        // actually used. Apply skips fixed settings on its own as well.
        var itemsPerDevice  = this.Fixed.Contains(nameof(wanted.ItemsPerDevice)) ? current.ItemsPerDevice : wanted.ItemsPerDevice;
        var bytesPerDevice  = this.Fixed.Contains(nameof(wanted.BytesPerDevice)) ? current.BytesPerDevice : wanted.BytesPerDevice;
        var retention       = this.Fixed.Contains(nameof(wanted.Retention)) ? current.Retention : wanted.Retention;

        var applied = new MailboxSettingsMessages.Limits(itemsPerDevice, bytesPerDevice, retention);

        // Apply runs before Save. If writing the file throws, the new limits are already in use
        // until the next start-up, and the exception reaches the caller.
        this.Apply(applied);
        this.Save(applied);

        this.LogChanged(applied.ItemsPerDevice, applied.BytesPerDevice / 1024, ( int )applied.Retention.TotalHours);

        return null;
    }

    /// <summary>
    ///     Uses the given limits, for the setting that isn't fixed by the configuration.
    /// </summary>
    /// <param name="limits">The limits to use.</param>
    private void Apply(MailboxSettingsMessages.Limits limits)
    {
        using var scope = this._lock.EnterScope();

        if (!this.Fixed.Contains(nameof(limits.ItemsPerDevice)))
        {
            this.options.MaxItemsPerDevice = limits.ItemsPerDevice;
        }

        if (!this.Fixed.Contains(nameof(limits.BytesPerDevice)))
        {
            this.options.MaxBytesPerDevice = limits.BytesPerDevice;
        }

        if (!this.Fixed.Contains(nameof(limits.Retention)))
        {
            this.options.Retention = limits.Retention;
        }
    }

    /// <summary>
    ///     Writes the limits to the file next to the other node settings, so the next start-up keeps them.
    /// </summary>
    /// <param name="limits">The limits to write.</param>
    /// <remarks>
    ///     The file is written to a temporary name and moved over the old one, so a server stopped part-way
    ///     through a write cannot leave a half-written settings file.
    /// </remarks>
    private void Save(MailboxSettingsMessages.Limits limits)
    {
        // This does nothing when the directory already exists, and it lets the first change on a
        // fresh install succeed.
        Directory.CreateDirectory(this.paths.DataDirectory);

        var temp = this.FilePath + ".tmp";

        File.WriteAllText(temp,
                          JsonSerializer.Serialize(SavedMailboxLimits.From(limits),
                                                   MailboxSettingsJson.Default.SavedMailboxLimits));

        // The move replaces the old file in one step, so readers see either the old file or the
        // complete new one. A leftover .tmp from an interrupted write is simply overwritten on the
        // next save.
        File.Move(temp, this.FilePath, overwrite: true);
    }

    [LoggerMessage(
        Level   = LogLevel.Information,
        Message = "Mailbox limits from the owners' settings: {Items} items, {Kb} KB per device, kept {Hours} h")]
    private partial void LogLoaded(int items, long kb, int hours);

    [LoggerMessage(
        Level   = LogLevel.Information,
        Message = "An owner changed the mailbox limits: {Items} items, {Kb} KB per device, kept {Hours} h")]
    private partial void LogChanged(int items, long kb, int hours);

    [LoggerMessage(
        Level   = LogLevel.Warning,
        Message = "Ignoring {Path}: {Reason}. Using the configured mailbox limits.")]
    private partial void LogUnreadable(string path, string reason);
}

/// <summary>
///     The limits that are kept, with the retention in seconds since a <c>TimeSpan</c> has no JSON.
/// </summary>
internal sealed class SavedMailboxLimits
{
    /// <summary>
    ///     How many items a device's mailbox keeps.
    /// </summary>
    public int ItemsPerDevice { get; set; }

    /// <summary>
    ///     How many bytes a device's mailbox keeps.
    /// </summary>
    public long BytesPerDevice { get; set; }

    /// <summary>
    ///     How long the items are kept for, in seconds.
    /// </summary>
    public long RetentionSeconds { get; set; }

    /// <param name="l">The limits to keep.</param>
    /// <returns>What to write to the file.</returns>
    public static SavedMailboxLimits From(MailboxSettingsMessages.Limits l)
    {
        // The saved limits include settings fixed by the configuration. Load ignores those values
        // for as long as the setting stays configured.
        return new SavedMailboxLimits
        {
            ItemsPerDevice = l.ItemsPerDevice,
            BytesPerDevice = l.BytesPerDevice,
            RetentionSeconds = ( long )l.Retention.TotalSeconds
        };
    }

    /// <returns>The limits that these were kept as.</returns>
    public MailboxSettingsMessages.Limits ToLimits()
    {
        // The ceiling is one second past the largest allowed retention, so a saved value beyond
        // the maximum stays beyond it after clamping. Problem() then sees that value as it is,
        // instead of receiving one pulled back into range. Clamping also keeps
        // TimeSpan.FromSeconds from overflowing on a huge saved number, which would throw
        // something other than the JsonException that Load catches. A negative saved value becomes
        // zero.
        var ceiling = ( long )MailboxSettingsMessages.MaxRetention.TotalSeconds + 1;

        return new MailboxSettingsMessages.Limits(
            this.ItemsPerDevice,
            this.BytesPerDevice,
            TimeSpan.FromSeconds(Math.Clamp(this.RetentionSeconds, 0, ceiling)));
    }
}

/// <summary>
///     Reads and writes the saved limits with source-generated code, which a server running as a
///     single executable needs when serialisation is trimmed.
/// </summary>
[JsonSourceGenerationOptions(WriteIndented = true)]
[JsonSerializable(typeof(SavedMailboxLimits))]
internal sealed partial class MailboxSettingsJson : JsonSerializerContext
{
}
