using Microsoft.Extensions.Configuration;

namespace Jaw.Server.Forwarding;

/// <summary>
/// Whether the instance serves a forwarding profile and how the keys are rotated.
/// </summary>
public sealed class ForwarderOptions
{
    /// <summary>When false the instance announces no forwarder keys.</summary>
    public bool Enabled { get; init; } = true;

    /// <summary>The most relayed frames per minute accepted from any one peer.</summary>
    public uint MaxRequestsPerMinute { get; init; } = 600;

    /// <summary>
    /// How often new forwarder keys are made. Their hash changes with every set.
    /// </summary>
    public TimeSpan RotateEvery { get; init; } = TimeSpan.FromDays(7);

    /// <summary>How long the previous set keeps answering after a rotation.</summary>
    public TimeSpan Overlap { get; init; } = TimeSpan.FromDays(1);

    /// <summary>
    /// The range of the random delay before a node's application is opened.
    /// </summary>
    public TimeSpan NodeAppDelayMin { get; init; } = TimeSpan.Zero;
    /// <summary>
    /// Zero and negative delays are both kept as given here; nothing orders this against
    /// NodeAppDelayMin.
    /// </summary>
    public TimeSpan NodeAppDelayMax { get; init; } = TimeSpan.FromMilliseconds(250);

    /// <summary>
    /// Reads <c>Jaw:Forwarder</c>, keeping the default for any value that is out of range.
    /// </summary>
    public static ForwarderOptions From(IConfiguration configuration)
    {
        var section = configuration.GetSection("Jaw:Forwarder");
        var defaults = new ForwarderOptions();

        var enabled = section.GetValue("Enabled", defaults.Enabled);
        // Read as given: zero is not replaced.
        var maxRequestsPerMinute = section.GetValue("MaxRequestsPerMinute", defaults.MaxRequestsPerMinute);

        // Zero or negative is replaced by the default below, since a zero period would rotate on
        // every check.
        var rotateEvery = section.GetValue("RotateEvery", defaults.RotateEvery);

        // TimeSpan.Zero is a real value for these delays, so only a negative one is replaced.
        var overlap = section.GetValue("Overlap", defaults.Overlap);

        var nodeDelayMin = section.GetValue("NodeAppDelayMin", defaults.NodeAppDelayMin);
        var nodeDelayMax = section.GetValue("NodeAppDelayMax", defaults.NodeAppDelayMax);

        // Each value is checked on its own, so an Overlap longer than RotateEvery is kept.
        return new ForwarderOptions
        {
            Enabled = enabled,
            MaxRequestsPerMinute = maxRequestsPerMinute,
            RotateEvery = rotateEvery > TimeSpan.Zero ? rotateEvery : defaults.RotateEvery,
            Overlap = overlap >= TimeSpan.Zero ? overlap : defaults.Overlap,
            NodeAppDelayMin = nodeDelayMin >= TimeSpan.Zero ? nodeDelayMin : defaults.NodeAppDelayMin,
            NodeAppDelayMax = nodeDelayMax >= TimeSpan.Zero ? nodeDelayMax : defaults.NodeAppDelayMax,
        };
    }
}
