namespace Jaw.Server.Persistence;

/// <summary>
/// Resolves paths under a node's data directory.
/// </summary>
public sealed class NodeDataPaths(string dataDirectory)
{
    /// <summary>
    /// Gets the data directory.
    /// </summary>
    public string DataDirectory { get; } = dataDirectory;

    /// <summary>
    /// Gets the state directory.
    /// </summary>
    public string StateDirectory => Path.Combine(DataDirectory, "state");

    /// <summary>
    /// Gets the chunk blob directory.
    /// </summary>
    public string ChunksDirectory => Path.Combine(DataDirectory, "chunks");

    /// <summary>
    /// Gets the room state directory.
    /// </summary>
    public string RoomsDirectory => Path.Combine(StateDirectory, "rooms");
}
