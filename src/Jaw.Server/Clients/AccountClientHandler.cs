using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Core.Records;
using Jaw.Server.Peers;

namespace Jaw.Server.Clients;

/// <summary>
/// Answers a client's account requests: register an account here (its user record and device list, from a device the
/// list names), look up an account's records, and say an account is still in use. What a client hands in is merged
/// and passed on to the peers like any gossiped record.
/// </summary>
public sealed class AccountClientHandler(
    HomeUsers homeUsers,
    ClientOptions options,
    RecordDirectory<UserId, UserRecord> users,
    RecordDirectory<UserId, DeviceList> devices,
    UserGossip userGossip,
    DeviceListGossip deviceListGossip,
    AccountAliveGossip aliveGossip,
    PeerManager peers)
{
    /// <summary>True for the account requests.</summary>
    public static bool Owns(FrameType type) => type is FrameType.Register or FrameType.Lookup or FrameType.KeepAlive;

    /// <summary>Answers one request; a register that is taken binds the session to the account.</summary>
    public Frame Handle(ClientSession session, Frame frame)
    {
        ArgumentNullException.ThrowIfNull(session);
        ArgumentNullException.ThrowIfNull(frame);
        try
        {
            switch (frame.Type)
            {
                case FrameType.Register:
                    return Register(session, ClientMessages.DecodeRegister(frame.Body));
                case FrameType.Lookup:
                {
                    var asked = ClientMessages.DecodeLookup(frame.Body).User;
                    // An account this node knows nothing of is an answer too: both halves empty.
                    users.TryGet(asked, out var user);
                    devices.TryGet(asked, out var list);
                    return new Frame(FrameType.LookupResult, body: ClientMessages.Encode(new ClientMessages.LookupResult(user, list)));
                }
                case FrameType.KeepAlive:
                    // The declaration proves itself (signed by a device under its certificate), so any session may
                    // hand one in; the directory keeps it only while the account's device list names that device.
                    return aliveGossip.Publish([AccountAlive.Decode(frame.Body)], peers)[0] switch
                    {
                        MergeResult.Added or MergeResult.Updated or MergeResult.Stale => Status(ClientStatus.Ok, "Noted."),
                        MergeResult.Invalid => Status(ClientStatus.BadRequest, "The declaration doesn't check out."),
                        MergeResult.Expired or MergeResult.FromFuture => Status(ClientStatus.BadRequest, "The declaration's time is off; check this device's clock."),
                        _ => Status(ClientStatus.Refused, "This device isn't on the account's device list."),
                    };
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
    /// Takes an account's records from one of its devices: both must verify and be the same account's, and the device
    /// list this node ends up holding must name the device that proved itself on this socket.
    /// </summary>
    private Frame Register(ClientSession session, ClientMessages.Register register)
    {
        var (user, list) = (register.User, register.Devices);
        if (user.Id != list.Id || !user.VerifySignature() || !list.VerifySignature())
            return Status(ClientStatus.BadRequest, "The account's records don't check out.");
        // An anonymous device has nothing the list could name.
        if (session.Device is not { } device || list.Devices.All(c => c.DeviceKey != device))
            return Status(ClientStatus.Refused, "This device isn't on the account's device list.");
        if (!homeUsers.Contains(user.Id) && homeUsers.Count >= options.MaxRegisteredUsers)
            return Full();

        // Stale is fine: the node already holds these records, or newer ones, which the check below then decides on.
        foreach (var merged in new[] { userGossip.Publish([user], peers)[0], deviceListGossip.Publish([list], peers)[0] })
        {
            if (merged is MergeResult.Expired or MergeResult.FromFuture)
                return Status(ClientStatus.BadRequest, "The account's records are dated wrong; check this device's clock.");
            if (merged is not (MergeResult.Added or MergeResult.Updated or MergeResult.Stale))
                return Status(ClientStatus.Refused, "This node doesn't keep this account's records.");
        }
        // A newer list on file than the one handed in decides: a device it no longer names is not served.
        if (!devices.TryGet(user.Id, out var current) || current!.Devices.All(c => c.DeviceKey != device))
            return Status(ClientStatus.Refused, "The account's current device list doesn't name this device.");
        if (!homeUsers.TryAdd(user.Id))
            return Full();
        session.Bind(user.Id);
        return Status(ClientStatus.Ok, "Registered.");
    }

    private Frame Full() =>
        Status(ClientStatus.Refused, $"This node is full: it is home to at most {options.MaxRegisteredUsers} accounts.");

    private static Frame Status(ClientStatus status, string message)
        => new(FrameType.Response, body: ClientMessages.Encode(new ClientMessages.Response(status, message)));
}
