using System.Text;
using Jaw.Core.Protocol;
using Jaw.Server.Clients;

namespace Jaw.Server.Voice;

/// <summary>
/// Answers a signed-in client's call requests through <see cref="CallSessions"/>: start a call with someone, a ticket
/// for a call, a device's join with its offer (its session hears the roster from then on), a room's voice channel,
/// leaving. A node that hosts no calls (<c>Jaw:Voice:Enabled</c> false) says so.
/// </summary>
public sealed class VoiceClientHandler(IServiceProvider services)
{
    /// <summary>True for the call requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.StartCall or FrameType.GetCallTicket
        or FrameType.JoinCall or FrameType.JoinVoiceChannel or FrameType.LeaveCall;

    /// <summary>Answers one request of a session; <paramref name="registered"/> is whether its account is at home here.</summary>
    public async Task<Frame> HandleAsync(ClientSession session, bool registered, Frame frame, CancellationToken cancellationToken)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        if (!registered || session.User is not { } user || session.Device is not { } device)
            return Status(ClientStatus.NotRegistered, "Register with this node first.");
        if (services.GetService<CallSessions>() is not { } calls)
            return Status(ClientStatus.Refused, "This node doesn't host calls.");
        try
        {
            switch (frame.Type)
            {
                case FrameType.StartCall:
                    return Started(await calls.StartAsync(user, device, VoiceMessages.DecodeStart(frame.Body).Callee, cancellationToken));
                case FrameType.GetCallTicket:
                {
                    var ticket = calls.Ticket(VoiceMessages.DecodeSessionId(frame.Body), user, device, out var problem);
                    return ticket is null ? Status(ClientStatus.Refused, problem) : new Frame(FrameType.CallTicket, body: ticket.Encode());
                }
                case FrameType.JoinCall:
                {
                    var join = VoiceMessages.DecodeJoin(frame.Body);
                    var (answer, problem) = await calls.JoinAsync(join.Session, join.Ticket, join.OfferSdp, user, device,
                        push => Task.FromResult(session.Send(push)));
                    return answer is null
                        ? Status(ClientStatus.Refused, problem)
                        : new Frame(FrameType.CallAnswer, body: Encoding.UTF8.GetBytes(answer));
                }
                case FrameType.JoinVoiceChannel:
                    return Started(calls.JoinChannel(user, device, VoiceMessages.DecodeChannelJoin(frame.Body)));
                case FrameType.LeaveCall:
                    calls.Leave(VoiceMessages.DecodeSessionId(frame.Body), device);
                    return Status(ClientStatus.Ok, "Left.");
                default:
                    return Status(ClientStatus.BadRequest, "Unknown request.");
            }
        }
        catch (FormatException e)
        {
            return Status(ClientStatus.BadRequest, e.Message);
        }
    }

    /// <summary>A started call: its session and the caller's ticket, or why there is none.</summary>
    private static Frame Started(CallStart start) => start is { Session: { } session, Ticket: { } ticket }
        ? new Frame(FrameType.CallStarted, body: VoiceMessages.Encode(new VoiceMessages.Started(session, ticket)))
        : Status(ClientStatus.Refused, start.Problem);

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
