using Jaw.Core.Protocol;
using Jaw.Server.Objects;
using Jaw.Server.Persistence;
using Jaw.Server.Storage.History;
using Jaw.Server.Updates;
using Jaw.Server.Voice;

namespace Jaw.Server.Clients;

/// <summary>
/// Answers a client's questions about this node and, for its owners, the changes they make to it: the features it
/// offers, its storage budgets (<see cref="NodeSettings"/>) and whether it takes part in calls (<see cref="VoiceSettings"/>).
/// Anyone may read the features and the call switches; only an owner reads the budgets or changes either.
/// </summary>
public sealed class NodeClientHandler(
    NodeFeatureSet features,
    NodeSettings settings,
    VoiceSettings voice,
    HistoryOptions history,
    ObjectStore rooms,
    HomeUsers homeUsers,
    NodeDataPaths paths,
    Storage.Files.PieceStore files)
{
    /// <summary>True for the node requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.GetFeatures or FrameType.GetNodeSettings
        or FrameType.SetNodeSettings or FrameType.VoiceSettings;

    /// <summary>Answers one request; <paramref name="isOwner"/> is whether the signed-in person owns this node.</summary>
    public Frame Handle(bool isOwner, Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            switch (frame.Type)
            {
                case FrameType.GetFeatures:
                    return new Frame(FrameType.Features, body: FeatureMessages.Encode([.. features.Offered]));
                case FrameType.GetNodeSettings:
                    return isOwner
                        ? new Frame(FrameType.NodeSettingsInfo, body: NodeSettingsMessages.Encode(Info()))
                        : Status(ClientStatus.Refused, "Only this node's owners see its settings.");
                case FrameType.SetNodeSettings:
                    if (!isOwner)
                        return Status(ClientStatus.Refused, "Only this node's owners can change its settings.");
                    settings.Set(NodeSettingsMessages.DecodeBudgets(frame.Body));
                    return Status(ClientStatus.Ok, "Saved.");
                case FrameType.VoiceSettings:
                {
                    // An empty body asks, a body changes: both are the owners' alone; a change is answered with the
                    // state it leaves.
                    if (!isOwner)
                        return Status(ClientStatus.Refused, frame.Body.Length > 0
                            ? "Only this node's owners can change its calls."
                            : "Only this node's owners see its calls.");
                    if (frame.Body.Length > 0 && voice.Change(VoiceMessages.DecodeSettings(frame.Body)) is { } refused)
                        return Status(ClientStatus.Refused, refused);
                    return new Frame(FrameType.VoiceSettingsInfo, body: VoiceMessages.Encode(voice.Info()));
                }
                default:
                    return Status(ClientStatus.BadRequest, "Unknown request.");
            }
        }
        catch (FormatException e)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
    }

    /// <summary>
    /// The budgets in force and the ones this node's configuration gives (what an owner who never set any runs on),
    /// with what the disk, the room history and the accounts use now.
    /// </summary>
    private NodeSettingsMessages.Info Info()
    {
        var configured = files.Options.Budgets with
        {
            HistoryBytes = history.Bytes, StateBytesPerRoom = history.StateBytesPerRoom,
        };
        long free;
        try
        {
            free = new DriveInfo(Path.GetFullPath(paths.DataDirectory)).AvailableFreeSpace;
        }
        catch (Exception e) when (e is IOException or UnauthorizedAccessException or ArgumentException)
        {
            free = 0;
        }
        return new NodeSettingsMessages.Info(settings.Current ?? configured, configured, free, rooms.TotalBytes,
            files.TotalBytes, homeUsers.Count, []);
    }

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
