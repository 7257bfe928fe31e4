namespace Jaw.Core.NodeApps;

/// <summary>
/// An element whose kind is outside the range known to this library version but whose length did
/// not exceed the bytes available.
/// </summary>
/// <remarks>
/// An element is self-describing: it ends at a specific byte offset, so a parser may skip it and
/// recover the elements that follow. That recovery cannot happen when the element is the last in
/// its sequence, because then no successor marks where its encoding stops. Such a trailing element
/// cannot be positioned, and beyond it nothing parses reliably. This is the same situation as a
/// truncated stream, and is reported as one; this type exists only for the recoverable case.
/// </remarks>
/// <param name="Kind">The unrecognised kind value.</param>
public sealed record UnsupportedElement(int Kind) : ScreenElement;
