using Jaw.Core.Protocol;
using Jaw.Server.Persistence;
using Microsoft.Extensions.Logging;

namespace Jaw.Server.Updates;

/// <summary>
/// The budgets this node's owners set over their authenticated client session (<see cref="FrameType.SetNodeSettings"/>):
/// kept in the state directory, so they hold across restarts, and read back before anything stores on their account.
/// </summary>
public sealed partial class NodeSettings(NodeDataPaths paths, ILogger<NodeSettings> logger)
{
    private readonly string _path = Path.Combine(paths.StateDirectory, "node-settings");
    private readonly ILogger _logger = logger;

    /// <summary>The budgets the owners saved, or null while they never set any (the configured values stand).</summary>
    public NodeSettingsMessages.Budgets? Current { get; private set; }

    /// <summary>Reads the saved budgets; an unreadable file is logged and leaves the configured values standing.</summary>
    public void Load()
    {
        try
        {
            if (StateFile.Read(_path) is { } bytes)
                Current = NodeSettingsMessages.DecodeBudgets(bytes);
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or FormatException)
        {
            LogUnreadable(_path, e.Message);
        }
    }

    /// <summary>Saves budgets an owner set; they count from now on.</summary>
    public void Set(NodeSettingsMessages.Budgets budgets)
    {
        ArgumentNullException.ThrowIfNull(budgets);
        Directory.CreateDirectory(paths.StateDirectory);
        StateFile.Write(_path, NodeSettingsMessages.Encode(budgets));
        Current = budgets;
    }

    [LoggerMessage(Level = LogLevel.Warning, Message = "Node settings at {Path} were not read: {Reason}")]
    private partial void LogUnreadable(string path, string reason);
}
