using Jaw.Core.Naming;
using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Naming;

/// <summary>
/// The handle rules this node holds claims to (the <c>Jaw:Handles</c> section): the proof of work a claim must carry,
/// which is also what clients are told to do, and how often the claims and witness statements are looked over.
/// </summary>
public sealed class HandleOptions
{
    /// <summary>Leading zero bits a claim's work must reach.</summary>
    public int Difficulty { get; init; } = HandleRules.DefaultDifficulty;

    /// <summary>How often expired claims are pruned and the keys this node witnesses are backed.</summary>
    public TimeSpan MaintenanceInterval { get; init; } = TimeSpan.FromMinutes(10);

    /// <summary>Reads the <c>Jaw:Handles</c> section; what it leaves out keeps its default.</summary>
    public static HandleOptions From(IConfiguration configuration)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        var section = configuration.GetSection("Jaw:Handles");
        var defaults = new HandleOptions();
        return new HandleOptions
        {
            // Past the work's own bounds no claim could ever check out.
            Difficulty = Math.Clamp(section.GetValue(nameof(Difficulty), defaults.Difficulty), 0, HandleProofOfWork.MaxDifficulty),
            MaintenanceInterval = section.GetValue(nameof(MaintenanceInterval), defaults.MaintenanceInterval),
        };
    }
}
