namespace Jaw.Core.NodeApps;

/// <summary>A boolean switch shown as a tick-box or on/off toggle.</summary>
/// <param name="Id">Element identifier.</param>
/// <param name="Label">Caption describing the switch.</param>
/// <param name="Checked">Current state.</param>
/// <param name="Toggle">When <see langword="true"/>, rendered as an on/off toggle rather than a tick-box.</param>
public sealed record CheckboxElement(
    string Id,
    string Label,
    bool Checked,
    bool Toggle) : InputElement(Id);
