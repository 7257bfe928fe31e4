/*
 * Turns each bot request frame into one answer frame. It decodes the body and hands the work to
 * BotDirectory, which also gets PeerManager on a publish so the profile is passed on to peers. The
 * directory's outcome becomes a client status and message. A FormatException or ArgumentException
 * from decoding is caught and answered as BadRequest with its message, so a malformed body never
 * escapes Handle. Only PinBot looks at the owner flag.
 */
using Jaw.Core.Bots;
using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;

namespace Jaw.Server.Bots;

/// <summary>
/// Answers a client's bot requests: publish a bot profile (any account's, its signature is the whole gate), fetch one
/// by the bot's id, search the listed ones, list the bots this node features, and, for the node's owners, feature one.
/// </summary>
public sealed class BotClientHandler(BotDirectory bots, PeerManager peers)
{
    /// <summary>True for the bot requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.PublishBotProfile or FrameType.GetBotProfile
        or FrameType.SearchBots or FrameType.ListFeaturedBots or FrameType.PinBot;

    /// <summary>Answers one request; <paramref name="owner"/> is whether the session's account owns the node.</summary>
    public Frame Handle(bool owner, Frame frame)
    {
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            switch (frame.Type)
            {
                case FrameType.PublishBotProfile:
                    // Stale counts as published because the node already holds this profile or a
                    // newer one. Any result other than the four named is answered as a full
                    // directory.
                    return bots.Publish(BotProfile.Decode(frame.Body), peers) switch
                    {
                        MergeResult.Added or MergeResult.Updated or MergeResult.Stale => Status(ClientStatus.Ok, "Published."),
                        MergeResult.Invalid => Status(ClientStatus.BadRequest, "The bot profile doesn't check out."),
                        _ => Status(ClientStatus.Refused, "This node's bot directory is full."),
                    };
                case FrameType.GetBotProfile:
                    // The whole body is read as the bot's key. Find returns whichever of the
                    // listed and unlisted profiles has the higher Sequence, so an unlisted bot is
                    // handed out here even though search never shows it.
                    return bots.Find(new UserId(new PublicKey(frame.Body))) is { } profile
                        ? new Frame(FrameType.BotProfileResult, body: profile.Encode())
                        : Status(ClientStatus.NotFound, "This node holds no profile of that bot.");
                case FrameType.SearchBots:
                    return Results(bots.Search(RoomMessages.DecodeQuery(frame.Body)));
                case FrameType.ListFeaturedBots:
                    return Results(bots.Featured);
                case FrameType.PinBot:
                {
                    // The owner check comes before decoding, so a non-owner is refused even when
                    // the body is malformed.
                    if (!owner)
                        return Status(ClientStatus.Refused, "Only this node's owners can feature bots.");
                    var pin = BotMessages.DecodePin(frame.Body);
                    // SetFeatured returns a reason when it refuses, and null when it is done or
                    // the bot was already in the asked state, so both of those answer Ok.
                    return bots.SetFeatured(pin.Bot, pin.Featured) is { } problem
                        ? Status(ClientStatus.Refused, problem)
                        : Status(ClientStatus.Ok, pin.Featured ? "Featured." : "No longer featured.");
                }
                default:
                    return Status(ClientStatus.BadRequest, "Unknown request.");
            }
        }
        catch (Exception e) when (e is FormatException or ArgumentException)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
    }

    /// <summary>
    /// The cap is applied before encoding, so neither a search nor the featured list sends more
    /// than BotMessages.MaxSearchResults profiles.
    /// </summary>
    private static Frame Results(IEnumerable<BotProfile> profiles) =>
        new(FrameType.BotSearchResults, body: BotMessages.EncodeSearchResults([.. profiles.Take(BotMessages.MaxSearchResults)]));

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
