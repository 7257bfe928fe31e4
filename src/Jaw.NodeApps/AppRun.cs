using Jaw.Core.NodeApps;

namespace Jaw.NodeApps;

/// <summary>One app step: the screen it wants shown and the state it wants kept, or the error it hit.</summary>
public sealed record AppRun(Screen? Screen, string State, string? Error);
