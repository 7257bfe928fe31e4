using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Persistence;

/// <summary>
/// How the node keeps its own state on disk; values come from the "Jaw:Persistence" section and missing keys keep the
/// initializer defaults.
/// </summary>
public sealed record PersistenceOptions
{
    /// <summary><c>Jaw:Persistence:SaveInterval</c> — how often state that changed is written down.</summary>
    public TimeSpan SaveInterval { get; init; } = TimeSpan.FromMinutes(1);

    public static PersistenceOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        PersistenceOptions defaults = new();
        var interval = configuration.GetValue("Jaw:Persistence:SaveInterval", defaults.SaveInterval);
        // A zero or negative interval would spin the save loop, so it keeps the default.
        return new PersistenceOptions { SaveInterval = interval > TimeSpan.Zero ? interval : defaults.SaveInterval };
    }
}
