using Jaw.Core.Updates;

namespace Jaw.Client.UI.Updates;

/// <summary>A release the peer offers, with what was found out about it, and whether it's already downloaded.</summary>
public sealed record OfferedRelease(ReleaseBundle Bundle, bool Valid, string Status, bool Downloaded);
