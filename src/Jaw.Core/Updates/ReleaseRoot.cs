using Jaw.Core.Crypto;

namespace Jaw.Core.Updates;

public static class ReleaseRoot
{
    // The public keys the apps ship with, as pinned text. A successor is added here before
    // it signs anything; trust remains anchored in the install.
    private static readonly string[] Pinned =
    [
        "gzcmlognmnudmlfrss4ve4osgc6msdexfosly6vmyvz3yj2lfz7a",
    ];

    /// <summary>
    /// Parsed once, in the order of Pinned, when the class is first used.
    /// </summary>
    public static IReadOnlyList<PublicKey> Keys { get; }
        = [.. Pinned.Select(PublicKey.Parse)];
}
