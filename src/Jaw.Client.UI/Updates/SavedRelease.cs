using Jaw.Core.Updates;

namespace Jaw.Client.UI.Updates;

/// <summary>One saved release: its name with its bundle.</summary>
public sealed record SavedRelease(string Name, ReleaseBundle Bundle);
