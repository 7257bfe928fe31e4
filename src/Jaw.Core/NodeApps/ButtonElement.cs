namespace Jaw.Core.NodeApps;

/// <summary>A pushable trigger.</summary>
/// <param name="Id">Element identifier.</param>
/// <param name="Text">Button caption.</param>
/// <param name="Style">Visual presentation, <see cref="ButtonStyle.Primary"/> or <see cref="ButtonStyle.Danger"/>.</param>
public sealed record ButtonElement(
    string Id,
    string Text,
    ButtonStyle Style) : InputElement(Id);
