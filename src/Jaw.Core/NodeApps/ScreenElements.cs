namespace Jaw.Core.NodeApps;

/// <summary>A run of text sharing one styling.</summary>
public sealed record TextSpan(string Text, TextStyle Style = TextStyle.Plain);

/// <summary>An element of the screen tree a room app renders for a member.</summary>
public abstract record ScreenElement;

/// <summary>Elements laid out vertically, in order.</summary>
public sealed record ColumnElement(IReadOnlyList<ScreenElement> Children) : ScreenElement;

/// <summary>Elements laid out horizontally, in order.</summary>
public sealed record RowElement(IReadOnlyList<ScreenElement> Children) : ScreenElement;

/// <summary>
/// A titled group of elements.
/// </summary>
public sealed record GroupElement(
    string Title,
    IReadOnlyList<ScreenElement> Children) : ScreenElement;

/// <summary>A horizontal divider.</summary>
public sealed record DividerElement : ScreenElement;

/// <summary>
/// A heading at the given level (1 is the most prominent).
/// </summary>
public sealed record HeadingElement(string Text, int Level = 1) : ScreenElement;

/// <summary>
/// Prose built from styled text spans.
/// </summary>
public sealed record TextElement(
    IReadOnlyList<TextSpan> Spans) : ScreenElement;
