using Jaw.Core.Updates;

namespace Jaw.Client.UI.Updates;

/// <summary>A release saved in a folder, with what was found out about it.</summary>
public sealed record SavedSetup(SavedRelease Release, bool Valid, string Status);
