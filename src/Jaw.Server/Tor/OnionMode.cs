namespace Jaw.Server.Tor;

/// <summary><c>Jaw:Onion:Mode</c>: where the node connects and is reached (see <see cref="OnionOptions"/>).</summary>
public enum OnionMode
{
    /// <summary>Direct connections everywhere; tor only for a .onion address.</summary>
    Clearnet,

    /// <summary>Every outbound connection through tor, and an onion service.</summary>
    Onion,

    /// <summary>Direct and onion connections, and an onion service.</summary>
    Both
}
