namespace Jaw.Core.NodeApps;

/// <summary>A labelled integer field with optional inclusive bounds.</summary>
/// <param name="Id">Element identifier.</param>
/// <param name="Label">Caption describing the field.</param>
/// <param name="Value">Current value.</param>
/// <param name="Min">Inclusive lower bound.</param>
/// <param name="Max">Inclusive upper bound.</param>
public sealed record NumberElement(
    string Id,
    string Label,
    long Value,
    long Min,
    long Max) : InputElement(Id);
