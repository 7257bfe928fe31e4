using Jaw.Core.Protocol;

namespace Jaw.Server.Updates;

/// <summary>
/// Answers a client's release requests over its session: the newest held release of a product above the one it runs,
/// every held release, a chunk of a held release's file, and, for the node's owners, the node's own update state and
/// its install. Releases are public (as /api/releases is), so only the node's own update asks who is asking.
/// </summary>
public sealed class ReleaseClientHandler(ReleaseStore releases, NodeUpdater updater)
{
    /// <summary>True for the release requests.</summary>
    public static bool Owns(FrameType type)
        => type is FrameType.GetUpdate or FrameType.ListReleases or FrameType.GetUpdateChunk
            or FrameType.GetNodeUpdate or FrameType.InstallNodeUpdate;

    /// <summary>Answers one request; <paramref name="isOwner"/> is whether the signed-in person owns this node.</summary>
    public Frame Handle(bool isOwner, Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            switch (frame.Type)
            {
                case FrameType.GetUpdate:
                {
                    // An empty offer means nothing newer is held.
                    var asked = ReleaseMessages.DecodeRef(frame.Body);
                    var offer = releases.LatestPerProduct().TryGetValue(asked.Product, out var newest) && newest > asked.Release
                        ? releases.Get(asked.Product, newest)
                        : null;
                    return new Frame(FrameType.UpdateOffer, body: offer?.Encode() ?? []);
                }
                case FrameType.ListReleases:
                    return new Frame(FrameType.ReleaseList, body: ReleaseMessages.EncodeList(releases.Held()));
                case FrameType.GetUpdateChunk:
                    return releases.ReadChunk(ReleaseMessages.DecodeChunkRef(frame.Body)) is { } bytes
                        ? new Frame(FrameType.UpdateChunk, body: bytes)
                        : Status(ClientStatus.NotFound, "This node doesn't hold that release.");
                case FrameType.GetNodeUpdate:
                    return isOwner
                        ? new Frame(FrameType.NodeUpdateInfo, body: ReleaseMessages.Encode(updater.GetNodeUpdate()))
                        : Status(ClientStatus.Refused, "Only this node's owners see its updates.");
                case FrameType.InstallNodeUpdate:
                {
                    if (!isOwner)
                        return Status(ClientStatus.Refused, "Only this node's owners can update it.");
                    var (ok, message) = updater.InstallNodeUpdate();
                    return Status(ok ? ClientStatus.Ok : ClientStatus.Refused, message);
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

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
