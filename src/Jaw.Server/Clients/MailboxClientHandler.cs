using System.Collections.Concurrent;
using Jaw.Core.Crypto;
using Jaw.Core.Protocol;

namespace Jaw.Server.Clients;

/// <summary>
/// Answers a signed-in client's mailbox requests: hand in a delivery for someone (<see cref="MailboxIntake"/>), fetch
/// and acknowledge what waits for its own device, and, for this node's owners, read and change the mailbox limits
/// (<see cref="MailboxSettings"/>). A session that asked anything of its mailbox hears of each item that arrives for
/// its device while it is open, as a <see cref="FrameType.MailboxPush"/>.
/// </summary>
public sealed class MailboxClientHandler
{
    private readonly MailboxIntake _intake;
    private readonly Mailboxes _mailboxes;
    private readonly MailboxSettings _settings;
    /// <summary>The open sessions listening for their device's mailbox, by push id.</summary>
    private readonly ConcurrentDictionary<string, ClientSession> _listening = new(StringComparer.Ordinal);

    public MailboxClientHandler(MailboxIntake intake, Mailboxes mailboxes, MailboxSettings settings)
    {
        _intake = intake;
        _mailboxes = mailboxes;
        _settings = settings;
        _mailboxes.Arrived += OnArrived;
    }

    /// <summary>True for the mailbox requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.Deliver or FrameType.FetchMailbox
        or FrameType.AckMailbox or FrameType.GetMailboxSettings or FrameType.SetMailboxSettings;

    /// <summary>Answers one request of a session acting for an account; <paramref name="isOwner"/> is whether that
    /// account owns this node.</summary>
    public async Task<Frame> HandleAsync(ClientSession session, bool registered, bool isOwner, Frame frame,
        CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        // An account's session has proved the device its list names.
        if (!registered || session.User is not { } user || session.Device is not { } device)
            return Status(ClientStatus.NotRegistered, "Register with this node first.");
        try
        {
            switch (frame.Type)
            {
                case FrameType.Deliver:
                {
                    var (status, message) = await _intake.FromClientAsync(user,
                        MailboxMessages.DecodeDeliver(frame.Body), cancellationToken);
                    return Status(status, message);
                }
                case FrameType.FetchMailbox:
                    Listen(session);
                    return new Frame(FrameType.MailboxItems, body: MailboxMessages.Encode(
                        new MailboxMessages.Items(_mailboxes.Fetch(device, MailboxMessages.MaxItemsPerFetch))));
                case FrameType.AckMailbox:
                    Listen(session);
                    _mailboxes.Ack(device, MailboxMessages.DecodeAck(frame.Body).Ids);
                    return Status(ClientStatus.Ok, "Removed.");
                case FrameType.GetMailboxSettings:
                    return isOwner
                        ? new Frame(FrameType.MailboxSettingsInfo, body: MailboxSettingsMessages.Encode(_settings.Info()))
                        : Status(ClientStatus.Refused, "Only this node's owners see its mailbox limits.");
                case FrameType.SetMailboxSettings:
                    if (!isOwner)
                        return Status(ClientStatus.Refused, "Only this node's owners can change its mailbox limits.");
                    // The answer is the state the change leaves, as a read gives it.
                    return _settings.Change(MailboxSettingsMessages.DecodeLimits(frame.Body)) is { } problem
                        ? Status(ClientStatus.BadRequest, problem)
                        : new Frame(FrameType.MailboxSettingsInfo, body: MailboxSettingsMessages.Encode(_settings.Info()));
                default:
                    return Status(ClientStatus.BadRequest, "Unknown request.");
            }
        }
        catch (FormatException e)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
    }

    /// <summary>The session hears of its device's new items until it closes.</summary>
    private void Listen(ClientSession session)
    {
        if (_listening.TryAdd(session.PushId, session))
            session.Closing.Register(() => _listening.TryRemove(session.PushId, out _));
    }

    private void OnArrived(PublicKey device, MailboxMessages.Item item)
    {
        var push = new Frame(FrameType.MailboxPush, body: MailboxMessages.Encode(new MailboxMessages.Items([item])));
        foreach (var session in _listening.Values.Where(s => s.Device == device))
            session.Send(push);
    }

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
