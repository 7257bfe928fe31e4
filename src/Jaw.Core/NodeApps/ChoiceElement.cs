namespace Jaw.Core.NodeApps;

/// <summary>One selectable entry of a <see cref="ChoiceElement"/>.</summary>
/// <param name="Value">Stable identifier delivered to the app when the option is chosen.</param>
/// <param name="Label">UTF-8 text shown to the user.</param>
public sealed record ChoiceOption(string Value, string Label);

/// <summary>A mutually exclusive selection from a fixed list of options.</summary>
/// <param name="Id">Element identifier.</param>
/// <param name="Label">Caption describing the choice.</param>
/// <param name="Options">The selectable options; each carries its own value and label.</param>
/// <param name="Selected">The <see cref="ChoiceOption.Value"/> of the currently selected option.</param>
/// <param name="Dropdown">
/// When <see langword="true"/>, rendered as a dropdown list rather than radio buttons. This affects
/// presentation only; the wire layout defines this field as an index (<c>0</c> = radio,
/// <c>1</c> = dropdown).
/// </param>
public sealed record ChoiceElement(
    string Id,
    string Label,
    IReadOnlyList<ChoiceOption> Options,
    string Selected,
    bool Dropdown) : InputElement(Id);
