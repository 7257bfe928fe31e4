using Jaw.Core.Identity;

namespace Jaw.Client.UI.Shell;

/// <summary>
/// A request from outside the chat shell to talk to someone — a People contact's "Message"
/// action, which opens (or starts) that person's DM without requiring them to already be in
/// the conversation order.
///
/// When nobody listens yet, the request is kept as <see cref="Pending"/> for the shell to
/// consume once with <see cref="TakePending"/>.
/// </summary>
public sealed class ShellNavigation
{
    /// <summary>Who the most recent unheard request wanted, so a shell that mounts a beat
    /// later still finds it. Consumed with <see cref="TakePending"/> once the shell has acted.</summary>
    public UserId? Pending { get; private set; }

    /// <summary>Raised for each request while a listener is subscribed.</summary>
    public event Action<UserId>? OpenChatRequested;

    public void OpenChat(UserId partner)
    {
        ArgumentNullException.ThrowIfNull(partner);
        // With a listener, any older pending request is dropped so the shell cannot later open a
        // stale partner.
        if (OpenChatRequested is { } h) { Pending = null; h(partner); } else Pending = partner;
    }

    /// <summary>
    /// Clears as it reads, so two takers never both act on the same request; the second gets null.
    /// </summary>
    public UserId? TakePending() { var p = Pending; Pending = null; return p; }
}
