using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Bots;

/// <summary>The bot directory's bound (the <c>Jaw:Bots</c> section).</summary>
public sealed class BotOptions
{
    /// <summary>Most bot profiles kept, listed and unlisted each.</summary>
    public int MaxProfiles { get; init; } = 10_000;

    public static BotOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var defaults = new BotOptions();
        return new BotOptions
        {
            MaxProfiles = configuration.GetSection("Jaw:Bots").GetValue(nameof(MaxProfiles), defaults.MaxProfiles),
        };
    }
}
