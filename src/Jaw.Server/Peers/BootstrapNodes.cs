using Jaw.Core.Records;

namespace Jaw.Server.Peers;

/// <summary>
/// Nodes listed in an operator-provided bootstrap file.
/// </summary>
public sealed partial class BootstrapNodes
{
    /// <summary>
    /// Reads the file once at startup. An invalid file is logged rather than thrown.
    /// </summary>
    public BootstrapNodes(IConfiguration configuration, IHostEnvironment environment, ILogger<BootstrapNodes> logger)
    {
        ArgumentNullException.ThrowIfNull(configuration);
        ArgumentNullException.ThrowIfNull(environment);

        // A configured path must exist; the default one may simply be absent.
        var configured = configuration["Jaw:BootstrapFile"];
        // A relative configured path resolves against the process working directory, not the
        // content root.
        var path = configured ?? Path.Combine(environment.ContentRootPath, BootstrapList.FileName);
        if (!File.Exists(path))
        {
            // Only an explicitly configured path warns when absent; a missing default file is
            // silent.
            if (configured is not null)
            {
                LogMissing(logger, path);
            }

            Nodes = [];
            return;
        }

        try
        {
            // Only FormatException is caught; read errors such as denied access propagate out of
            // the constructor.
            var list = BootstrapList.Decode(File.ReadAllBytes(path));
            Nodes = list.Nodes;
            LogLoaded(logger, Nodes.Count, path, list.CreatedAt);
        }
        catch (FormatException e)
        {
            LogInvalid(logger, path, e.Message);
            // On any failure Nodes is empty rather than null, so callers never need a null check.
            Nodes = [];
        }
    }

    /// <summary>
    /// Gets the bootstrap records to dial.
    /// </summary>
    public IReadOnlyList<NodeRecord> Nodes { get; }

    [LoggerMessage(Level = LogLevel.Information, Message = "Loaded {Count} bootstrap nodes from {Path} (exported {CreatedAt})")]
    private static partial void LogLoaded(ILogger logger, int count, string path, DateTimeOffset createdAt);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Bootstrap file {Path} not found")]
    private static partial void LogMissing(ILogger logger, string path);

    [LoggerMessage(Level = LogLevel.Warning, Message = "Ignoring bootstrap file {Path}: {Reason}")]
    private static partial void LogInvalid(ILogger logger, string path, string reason);
}
