/*
 * The two sides of a handshake; an unset value means Initiator.
 */
namespace Jaw.Core.Protocol;

public enum HandshakeRole
{
    Initiator,
    Responder
}
