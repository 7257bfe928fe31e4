namespace Jaw.Client.UI.Network;

using Jaw.Core.Identity;

/// <summary>
///   A handle, resolved against the network.
///   <paramref name="User"/> is <c>null</c> when no completed membership bundle exists under it YET
///   (feels like "nobody by that name"; it may appear next refresh); <paramref name="Problem"/> is
///   set when bundles were found but none verified — an attack or a fault, and
///   showing which.
/// </summary>
public sealed record ResolvedPerson(UserId? User, string Handle, string? Problem);
