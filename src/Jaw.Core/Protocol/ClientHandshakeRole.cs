namespace Jaw.Core.Protocol;

// Which side of a client or node connection is speaking.
public enum ClientHandshakeRole
{
    /// <summary>
    /// Client is the default value.
    /// </summary>
    Client,
    Node
}
