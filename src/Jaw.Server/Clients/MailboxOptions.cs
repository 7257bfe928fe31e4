using Jaw.Core.Protocol;
using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Clients;

/// <summary>
/// How much each device's mailbox keeps for it: values come from the "Jaw:Mailboxes" section, missing keys keep the
/// initializer defaults. <see cref="MailboxSettings"/> changes them at runtime for the owners, so they are settable and
/// read anew on every delivery.
/// </summary>
public sealed class MailboxOptions
{
    /// <summary><c>Jaw:Mailboxes:MaxItemsPerDevice</c> — items a device's mailbox holds; a delivery past it is
    /// refused.</summary>
    public int MaxItemsPerDevice { get; set; } = 1000;

    /// <summary><c>Jaw:Mailboxes:MaxBytesPerDevice</c> — bytes a device's mailbox holds; a delivery past it is
    /// refused.</summary>
    public long MaxBytesPerDevice { get; set; } = 16 * 1024 * 1024;

    /// <summary><c>Jaw:Mailboxes:Retention</c> — how long an item waits for its device before it is dropped.</summary>
    public TimeSpan Retention { get; set; } = TimeSpan.FromDays(30);

    public static MailboxOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        MailboxOptions defaults = new();
        IConfigurationSection section = configuration.GetSection("Jaw:Mailboxes");
        // Kept inside the range the owners may set from the app, so a configured value is one the app can show.
        return new MailboxOptions
        {
            MaxItemsPerDevice = Math.Clamp(section.GetValue("MaxItemsPerDevice", defaults.MaxItemsPerDevice),
                MailboxSettingsMessages.MinItems, MailboxSettingsMessages.MaxItems),
            MaxBytesPerDevice = Math.Clamp(section.GetValue("MaxBytesPerDevice", defaults.MaxBytesPerDevice),
                MailboxSettingsMessages.MinBytes, MailboxSettingsMessages.MaxBytes),
            Retention = TimeSpan.FromTicks(Math.Clamp(section.GetValue("Retention", defaults.Retention).Ticks,
                MailboxSettingsMessages.MinRetention.Ticks, MailboxSettingsMessages.MaxRetention.Ticks)),
        };
    }
}
