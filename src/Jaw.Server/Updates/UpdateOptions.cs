using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Updates;

/// <summary>
/// How this node treats releases of its own software; values come from the "Jaw:Updates" section and missing keys keep
/// the initializer defaults.
/// </summary>
public sealed record UpdateOptions
{
    /// <summary><c>Jaw:Updates:Mode</c> — what the node does with a newer verified build of itself: <c>manual</c> waits
    /// for an owner to install it, <c>off</c> never offers one. Owners see the word as it stands.</summary>
    public string Mode { get; init; } = "manual";

    /// <summary><c>Jaw:Updates:InstallDirectory</c> — the folder a parent unpacked this downloaded node into and starts
    /// it from; a newer build replaces it on the node's way out. Unset on a node installed any other way, which then
    /// installs nothing itself.</summary>
    public string? InstallDirectory { get; init; }

    /// <summary><c>Jaw:Updates:AnnounceInterval</c> — how often every peer is told again which releases this node
    /// holds; a release that completes here is announced at once.</summary>
    public TimeSpan AnnounceInterval { get; init; } = TimeSpan.FromMinutes(30);

    public static UpdateOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);

        UpdateOptions defaults = new();
        IConfigurationSection section = configuration.GetSection("Jaw:Updates");
        return new UpdateOptions
        {
            Mode = section["Mode"] is { Length: > 0 } mode ? mode : defaults.Mode,
            InstallDirectory = section["InstallDirectory"] is { Length: > 0 } folder ? folder : null,
            AnnounceInterval = section.GetValue("AnnounceInterval", defaults.AnnounceInterval)
        };
    }
}
