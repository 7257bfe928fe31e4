namespace Jaw.Core.Rooms;

/// <summary>One option of a select menu: the value an interaction carries, and the text shown.</summary>
public sealed record SelectOption(string Value, string Label);

/// <summary>
/// An interactive component on a component message (§8.14): a button, or a select menu with its
/// options. Written on the wire as [kind, id, label, style, [[value, label]...]].
/// </summary>
public sealed record MessageComponent(ComponentKind Kind, string Id, string Label, ButtonStyle Style,
    IReadOnlyList<SelectOption> Options)
{
    public const int MaxComponents = 10;
    public const int MaxOptions = 25;
    public const int MaxIdLength = 100;
    public const int MaxLabelLength = 80;

    /// <summary>A component id, as an interaction names it: 1 to 100 characters, no control characters.</summary>
    public static bool IsValidId(string id) =>
        id.Length is > 0 and <= MaxIdLength && !id.Any(char.IsControl);

    /// <summary>At most ten components with distinct ids, each well formed for its kind.</summary>
    public static bool AreValid(IReadOnlyList<MessageComponent> components) =>
        components.Count is > 0 and <= MaxComponents
        && components.Select(c => c.Id).Distinct(StringComparer.Ordinal).Count() == components.Count
        && components.All(c => c.IsWellFormed());

    private bool IsWellFormed() =>
        IsValidId(Id) && Label.Length <= MaxLabelLength && Kind switch
        {
            ComponentKind.Button => Options.Count == 0 && Style is ButtonStyle.Primary or ButtonStyle.Secondary or ButtonStyle.Danger,
            ComponentKind.Select => Options.Count is > 0 and <= MaxOptions
                && Options.All(o => o.Value.Length is > 0 and <= MaxIdLength && o.Label.Length <= MaxLabelLength)
                && Options.Select(o => o.Value).Distinct(StringComparer.Ordinal).Count() == Options.Count,
            _ => false,
        };

    /// <summary>Whether a pick may carry this value: a button takes none, a select one of its options.</summary>
    public bool Accepts(string value) => Kind switch
    {
        ComponentKind.Button => value.Length == 0,
        ComponentKind.Select => Options.Any(o => o.Value == value),
        _ => false,
    };
}

/// <summary>A member's pick on a component message: the interaction event, the message it answers, the component and the value.</summary>
public sealed record RoomInteraction(RoomEvent Event, RoomEvent Message, MessageComponent Component, string Value);
