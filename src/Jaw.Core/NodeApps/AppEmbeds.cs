using System.Text.RegularExpressions;
using Jaw.Core.Naming;

namespace Jaw.Core.NodeApps;

/// <summary>
/// Find a node-app link inside message text. A link is <c>nodeapp://name</c> (individual)
/// or <c>nodeapp://name?mode=room</c>; anything else in text stays text.
/// </summary>
public static partial class AppEmbeds
{
    /// <summary>
    /// Only the first link in the text is used, and the 100 ms timeout limits how long matching may
    /// run on long text.
    /// </summary>
    [GeneratedRegex("nodeapp://(?<name>[A-Za-z0-9._]{3,32})(\\?mode=(?<mode>room|pseudonyms|individual))?",
        RegexOptions.CultureInvariant, 100)]
    private static partial Regex Pattern();

    public static (string Handle, SessionMode Mode)? Find(string text)
    {
        ArgumentNullException.ThrowIfNull(text);
        var match = Pattern().Match(text);
        // A name that matches the pattern can still fail handle normalization, and then the text
        // has no embed.
        if (!match.Success || !Handle.TryNormalize(match.Groups["name"].Value, out var handle, out _))
            return null;
        // No mode and "individual" both give Individual.
        var mode = match.Groups["mode"].Value.ToLowerInvariant() switch
        {
            "room" => SessionMode.Room,
            "pseudonyms" => SessionMode.RoomPseudonyms,
            _ => SessionMode.Individual,
        };
        return (handle, mode);
    }

    /// <summary>An embed's view place: shared by the link and every client opening it.</summary>
    public static string PlaceOf(byte[] messageId)
    {
        ArgumentNullException.ThrowIfNull(messageId);
        // Lowercase hex gives every client the same place string for the same id, for example
        // {0xAB, 0x01} gives "embed:ab01".
        return "embed:" + Convert.ToHexString(messageId).ToLowerInvariant();
    }
}
