namespace Jaw.Core.NodeApps;

public sealed partial record ScreenAction
{
    /// <summary>Whether a value is one the field would allow: of its kind, and within its limits.</summary>
    private static bool Allowed(InputElement input, InputValue value) => input switch
    {
        TextBoxElement box => value.Text is { } text && text.Length <= box.MaxLength && (box.Multiline || !text.Contains('\n')),
        NumberElement number => value.Number is { } n && n >= number.Min && n <= number.Max,
        CheckboxElement => value.Flag is not null,
        // An empty text is a choice left unselected, as a default Selected may be.
        ChoiceElement choice => value.Text is { } chosen && (chosen.Length == 0 || choice.Options.Any(o => o.Value == chosen)),
        _ => false,
    };
}
