using Jaw.Core.Rooms;

namespace Jaw.Client.UI.Shell;

/// <summary>A message's toolbox asked to open at the pointer.</summary>
public sealed record MessageMenuRequest(MessageLine Line, double X, double Y);
