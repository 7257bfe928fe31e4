using Jaw.Core.Identity;
using Jaw.Core.Profiles;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Clients;
using Jaw.Server.Peers;
using static Jaw.Core.Protocol.ProfileMessages;

namespace Jaw.Server.Profiles;

/// <summary>
/// Answers a client's profile requests: publish a user profile (kept while the account's device list authorizes it)
/// and read anyone's user or node profiles, store a picture and fetch one from wherever it is held, set the account's
/// presence and ask after others' presence and last seen, and, for the node's owners, set the node's own profile.
/// </summary>
public sealed class ProfileClientHandler(
    PictureStore pictures,
    PictureFetcher fetcher,
    RecordDirectory<UserId, UserProfile> profiles,
    RecordDirectory<NodeId, NodeProfile> nodeProfiles,
    UserProfilePublisher userProfiles,
    NodeProfilePublisher nodeProfilePublisher,
    LocalNodeProfile nodeProfile,
    PresenceTracker presence,
    PresenceQueries queries,
    PeerManager peers)
{
    /// <summary>True for the profile and presence requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.PublishUserProfile or FrameType.GetProfiles
        or FrameType.PutPicture or FrameType.GetPicture or FrameType.SetPresence or FrameType.GetPresence
        or FrameType.GetLastSeen or FrameType.SetNodeProfile;

    /// <summary>Answers one request; <paramref name="registered"/> is whether the session's account is at home here,
    /// <paramref name="owner"/> whether it owns the node.</summary>
    public async Task<Frame> HandleAsync(ClientSession session, bool registered, bool owner, Frame frame,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            switch (frame.Type)
            {
                case FrameType.PublishUserProfile:
                    return Publish(UserProfile.Decode(frame.Body));
                case FrameType.GetProfiles:
                {
                    var want = DecodeWant(frame.Body);
                    return new Frame(FrameType.Profiles, body: EncodeFound(new Found(
                        [.. want.Users.Distinct().Select(u => profiles.TryGet(u, out var p) ? p : null).OfType<UserProfile>()],
                        [.. want.Nodes.Distinct().Select(n => nodeProfiles.TryGet(n, out var p) ? p : null).OfType<NodeProfile>()])));
                }
                case FrameType.PutPicture:
                    if (!registered)
                        return NotRegistered();
                    return pictures.Put(session.User!, frame.Body) is { } problem
                        ? Status(ClientStatus.Refused, problem)
                        : Status(ClientStatus.Ok, "Stored.");
                case FrameType.GetPicture:
                    return await fetcher.FetchAsync(DecodePictureRequest(frame.Body), cancellationToken) is { } image
                        ? new Frame(FrameType.Picture, body: image)
                        : Status(ClientStatus.NotFound, "No node this one asked has that picture.");
                case FrameType.SetPresence:
                    if (!registered)
                        return NotRegistered();
                    presence.Set(session.User!, DecodeChoice(frame.Body));
                    return Status(ClientStatus.Ok, "Noted.");
                case FrameType.GetPresence:
                {
                    var users = DecodeUsers(frame.Body);
                    presence.Watch(session, users);
                    await queries.AskAsync(users, cancellationToken);
                    return new Frame(FrameType.Presence, body: EncodePresence([.. users.Distinct()
                        .Select(u => (User: u, State: presence.Of(u)))
                        .Where(e => e.State is not null)
                        .Select(e => new KeyValuePair<UserId, Availability>(e.User, e.State!.Value))]));
                }
                case FrameType.GetLastSeen:
                {
                    var users = DecodeUsers(frame.Body);
                    await queries.AskAsync(users, cancellationToken);
                    return new Frame(FrameType.LastSeen, body: EncodeLastSeen([.. users.Distinct()
                        .Select(u => new KeyValuePair<UserId, long>(u, presence.LastSeenOf(u) ?? 0))
                        .Where(e => e.Value > 0)]));
                }
                case FrameType.SetNodeProfile:
                    return owner ? SetNodeProfile(DecodeNodeProfileDraft(frame.Body))
                        : Status(ClientStatus.Refused, "Only this node's owners can set its profile.");
                default:
                    return Status(ClientStatus.BadRequest, "Unknown request.");
            }
        }
        catch (FormatException e)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
    }

    /// <summary>Any session may hand in a signed profile; the directory keeps it while the account's device list,
    /// held here, authorizes the key that signed it.</summary>
    private Frame Publish(UserProfile profile)
    {
        if (!profile.VerifySignature())
            return Status(ClientStatus.BadRequest, "The profile doesn't check out.");
        userProfiles.Publish([profile], peers);
        profiles.TryGet(profile.Id, out var held);
        if (held is null || held.Sequence < profile.Sequence)
            return Status(ClientStatus.Refused, "This node holds no device list of the account that names the key that signed this profile.");
        return held.Sequence > profile.Sequence
            ? Status(ClientStatus.Refused, "A newer profile of this account is published already.")
            : Status(ClientStatus.Ok, "Published.");
    }

    private Frame SetNodeProfile(NodeProfileDraft draft)
    {
        if (draft.Picture is { } picture && !pictures.Has(picture))
            return Status(ClientStatus.BadRequest, "Upload the picture first.");
        NodeProfile profile;
        try
        {
            profile = nodeProfile.Set(draft);
        }
        catch (ArgumentException e)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
        nodeProfilePublisher.Publish([profile], peers);
        return Status(ClientStatus.Ok, "Published.");
    }

    private static Frame NotRegistered() => Status(ClientStatus.NotRegistered, "Register with this node first.");

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
