namespace Jaw.Client.UI.Network;

/// <summary>
/// The node at a remembered address answered as another node; the connection stops until the
/// user decides (<see cref="NodeConnection.NodeChanged"/>).
/// </summary>
public sealed class AccountChangedException(NodeChange change)
    : Exception("This address now answers as a different node.")
{
    public NodeChange Change { get; } = change;
}
