using Jaw.Core.Files;

namespace Jaw.Client.UI.Files;

/// <summary>
/// The browser's answer to "upload this folder": its name and every file under it, in one go.
/// </summary>
public sealed record PickedFolder(string Name, IReadOnlyList<PackageEntry> Files);
