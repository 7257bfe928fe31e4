using Jaw.Core.Identity;
using Jaw.Core.Protocol;

namespace Jaw.Server.Storage.Files;

/// <summary>
/// Answers a signed-in client's file requests: store a piece of a file it sends (<see cref="FrameType.PutPiece"/>), get
/// one by its hash from here or the hosts named (<see cref="FrameType.GetPiece"/>, answered with the bare piece in a
/// <see cref="FrameType.FilePiece"/> frame), and the largest file this node takes (<see cref="FrameType.GetFileLimits"/>).
/// Only accounts at home here store or fetch.
/// </summary>
public sealed class FileClientHandler(PieceStore store, PieceFetcher fetcher)
{
    /// <summary>True for the file requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.PutPiece or FrameType.GetPiece or FrameType.GetFileLimits;

    /// <summary>Answers one request of <paramref name="user"/>; <paramref name="registered"/> is whether the account is
    /// at home here.</summary>
    public async Task<Frame> HandleAsync(UserId user, bool registered, Frame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            switch (frame.Type)
            {
                case FrameType.GetFileLimits:
                    return new Frame(FrameType.FileLimits,
                        body: FileMessages.Encode(new FileMessages.Limits(store.Budgets.MaxFileBytes)));
                case FrameType.PutPiece:
                {
                    if (!registered)
                        return Status(ClientStatus.NotRegistered, "Register with this node to store files on it.");
                    var put = FileMessages.DecodePut(frame.Body);
                    return store.Put(user, put.FileSize, put.Piece, out var known) is { } refused
                        ? Status(ClientStatus.Refused, refused)
                        : Status(ClientStatus.Ok, known ? "Already here." : "Stored.");
                }
                case FrameType.GetPiece:
                {
                    if (!registered)
                        return Status(ClientStatus.NotRegistered, "Register with this node to fetch files through it.");
                    var fetch = FileMessages.DecodeFetch(frame.Body);
                    return await fetcher.FetchAsync(fetch.Hash, fetch.Hosts, cancellationToken) is { } piece
                        ? new Frame(FrameType.FilePiece, body: piece)
                        : Status(ClientStatus.NotFound, "Neither this node nor the file's hosts have that piece.");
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
