using Jaw.Core.Crypto;
using Jaw.Core.Identity;
using Jaw.Core.Protocol;
using Jaw.Server.Peers;

namespace Jaw.Server.Clients;

/// <summary>
/// One client's socket after the connection flow, as <see cref="ClientEndpoint"/> runs it: the device it proved (none
/// for an anonymous one), the account that device serves here once known, the session's id with
/// <see cref="SessionPushes"/>, and a send queue drained by one writer that carries the answers and the pushes alike.
/// </summary>
public sealed class ClientSession : FrameSession
{
    /// <summary>Requests one session may have the node working on at once; the next waits for one to finish.</summary>
    public const int MaxRequestsAtOnce = 16;

    /// <summary>The place this session holds among the sessions no account here names; given back once it has one.</summary>
    private IDisposable? _unregistered;

    internal ClientSession(FrameSocket socket, PublicKey? device, UserId? user, IDisposable? unregistered,
        CancellationToken ending) : base(socket, ending)
    {
        Device = device;
        User = user;
        _unregistered = unregistered;
    }

    /// <summary>The device key this socket proved in the connection flow; null for an anonymous device.</summary>
    public PublicKey? Device { get; }

    /// <summary>The account at home here whose device list names <see cref="Device"/>; null until one does.</summary>
    public UserId? User { get; private set; }

    /// <summary>This session's id with <see cref="SessionPushes"/> (what <see cref="SessionPushes.Watch"/> takes).</summary>
    public string PushId { get; internal set; } = "";

    internal SemaphoreSlim Requests { get; } = new(MaxRequestsAtOnce, MaxRequestsAtOnce);

    /// <summary>The session now acts for this account, whose device list names its device.</summary>
    internal void Bind(UserId user)
    {
        User = user;
        Interlocked.Exchange(ref _unregistered, null)?.Dispose();
    }

    internal override void Dispose()
    {
        Interlocked.Exchange(ref _unregistered, null)?.Dispose();
        base.Dispose();
    }
}
