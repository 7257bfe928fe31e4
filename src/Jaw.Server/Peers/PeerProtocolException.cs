namespace Jaw.Server.Peers;

/// <summary>
/// A peer sent a frame the protocol forbids.
/// </summary>
public sealed class PeerProtocolException : Exception
{
    /// <summary>
    /// Initializes a new violation with a default message.
    /// </summary>
    public PeerProtocolException()
        : base("Peer protocol violation.")
    {
    }

    /// <summary>
    /// Initializes a new violation with a message.
    /// </summary>
    public PeerProtocolException(string message)
        : base(message)
    {
    }

    /// <summary>
    /// Initializes a new violation with a message and inner exception.
    /// </summary>
    public PeerProtocolException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
