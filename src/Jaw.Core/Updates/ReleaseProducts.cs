namespace Jaw.Core.Updates;

/// <summary>
/// The fixed product names for the release trees. <see cref="IsKnown"/> rejects anything unrecognised so a
/// catalog can't reference a phantom product.
/// </summary>
public static class ReleaseProducts
{
    public const string Server = "server";
    public const string Windows = "windows-x64";
    public const string Android = "android";
    public const string Api = "api";

    public static IReadOnlyList<string> All { get; } = [Server, Windows, Android, Api];

    /// <summary>
    /// Matching is exact and ordinal, so a differently cased name such as "Server" is rejected.
    /// </summary>
    public static bool IsKnown(string product) => All.Contains(product);
}
