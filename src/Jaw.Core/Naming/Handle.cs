using System.Text;

namespace Jaw.Core.Naming;

/// <summary>Handle normalisation and collision keys. One handle names one identity; the normal form is the comparison and the claim form.</summary>
public static class Handle
{
    /// <summary>Minimum handle length.</summary>
    public const int MinLength = 3;

    /// <summary>Maximum handle length.</summary>
    public const int MaxLength = 32;

    /// <summary>Normalises display text to a handle: trimmed, stripped of a leading '@', lower-cased. False with why not.</summary>
    public static bool TryNormalize(string input, out string handle, out string problem)
    {
        handle = "";
        // A null input is treated as empty, so it fails the length check rather than throwing.
        var h = (input ?? "").Trim();
        // Only one leading '@' is removed; "@@bob" keeps the second and fails the character check.
        if (h.StartsWith('@')) h = h[1..];
        h = h.ToLowerInvariant();

        // The length is checked after trimming and lower-casing, so "@Ab" normalises to "ab" and
        // is rejected at two characters.
        if (h.Length is < MinLength or > MaxLength)
        {
            problem = $"Handles are {MinLength}-{MaxLength} characters.";
            return false;
        }
        foreach (var c in h)
        {
            // Only ASCII is accepted, so non-Latin look-alikes never reach the collision key.
            var ok = (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '_' || c == '.';
            if (!ok)
            {
                problem = "Use only letters a-z, digits, '.' and '_'.";
                return false;
            }
        }

        handle = h;
        problem = null;
        return true;
    }

    /// <summary>True if this text is already a valid normal-form handle.</summary>
    public static bool IsNormalized(string handle) => TryNormalize(handle, out var n, out _) && n == handle;

    /// <summary>The collision key: handles that render the same ('0' and 'o', 'l' and '1', 'm' and "rn") contend for one entry.</summary>
    public static string Key(string handle)
    {
        ArgumentNullException.ThrowIfNull(handle);
        // The +4 is only a starting capacity; each 'm' grows the key by one, so "mmm" becomes
        // "rnrnrn".
        var sb = new StringBuilder(handle.Length + 4);
        foreach (var c in handle)
            switch (c)
            {
                // The mapping runs one way only: "0" and "o" both become "o", and "rn" is already
                // in key form, so "rnx" and "mx" share one key.
                case '0':
                    sb.Append('o');
                    break;
                case '1':
                    sb.Append('l');
                    break;
                case 'm':
                    sb.Append("rn");
                    break;
                default:
                    sb.Append(c);
                    break;
            }

        return sb.ToString();
    }
}
