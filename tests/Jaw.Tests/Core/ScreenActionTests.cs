/*
 * Checks that ScreenAction.Build takes a value for an input only when that input allows it. A
 * value it accepts must also give an action that passes CheckAgainst on the same screen, and a
 * value it refuses makes Build itself throw a FormatException.
 */
using Jaw.Core.NodeApps;

namespace Jaw.Tests.Core;

public class ScreenActionTests
{
    /// <summary>
    /// Each row pairs an input named "f" with a value and whether Build should take it. With the
    /// trailing 5 on the text box, "abc" passes and "abcdef" fails, and "a\nb" passes only when the
    /// fifth argument is true.
    /// </summary>
    public static TheoryData<InputElement, InputValue, bool> Cases => new()
    {
        { new TextBoxElement("f", "", "", "", false, false, 5), InputValue.Of("abc"), true },
        { new TextBoxElement("f", "", "", "", false, false, 5), InputValue.Of("abcdef"), false },
        { new TextBoxElement("f", "", "", "", false, false, 5), InputValue.Of("a\nb"), false },
        { new TextBoxElement("f", "", "", "", true, false, 5), InputValue.Of("a\nb"), true },
        { new NumberElement("f", "", 1, 1, 10), InputValue.Of(10L), true },
        { new NumberElement("f", "", 1, 1, 10), InputValue.Of(11L), false },
        { new CheckboxElement("f", "", false, false), InputValue.Of(true), true },
        { new CheckboxElement("f", "", false, false), InputValue.Of("yes"), false },
        { new ChoiceElement("f", "", [new("a", "A"), new("b", "B")], "", false), InputValue.Of("b"), true },
        { new ChoiceElement("f", "", [new("a", "A"), new("b", "B")], "", false), InputValue.Of("c"), false },
    };

    [Theory, MemberData(nameof(Cases))]
    public void BuildAcceptsOnlyAllowedValues(InputElement input, InputValue value, bool allowed)
    {
        var screen = new Screen("t", new ColumnElement([input, new ButtonElement("go", "Go", ButtonStyle.Normal)]));
        var values = new Dictionary<string, InputValue> { ["f"] = value };
        if (allowed) Assert.True(ScreenAction.Build(screen, "go", values).CheckAgainst(screen));
        else Assert.Throws<FormatException>(() => ScreenAction.Build(screen, "go", values));
    }
}
