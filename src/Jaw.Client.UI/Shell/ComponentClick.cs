using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Shell;

/// <summary>The item: the tapped line, plus the component and the value it was invoked with.</summary>
public sealed record ComponentClick(
    MessageLine Line, MessageComponent Component, string Value);
