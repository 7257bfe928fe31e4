using Jaw.Server.Persistence;

namespace Jaw.Server.Storage.History;

/// <summary>The room history store a node keeps its rooms in: SQLite files under the data directory's rooms folder.</summary>
public static class RoomHistoryStores
{
    public static IRoomHistoryStore Create(HistoryOptions options, NodeDataPaths paths)
    {
        ArgumentNullException.ThrowIfNull(options);
        ArgumentNullException.ThrowIfNull(paths);
        return new SqliteRoomHistoryStore(paths.RoomsDirectory);
    }
}
