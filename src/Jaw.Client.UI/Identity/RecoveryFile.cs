using Jaw.Core.Identity;

namespace Jaw.Client.UI.Identity;

/// <summary>
/// The account master key's downloadable backup format: the phrase plus enough context to tell
/// what it was and which account it belonged to. Deliberately plain text, with the one rule that
/// matters repeated in the file itself.
/// </summary>
public static class RecoveryFile
{
    /// <summary>Upper bound on a recovery file's size; generous for 24 words.</summary>
    public const int MaxBytes = 8 * 1024;

    /// <summary>The download name, carrying the account's fingerprint.</summary>
    public static string FileName(UserId user)
    {
        ArgumentNullException.ThrowIfNull(user);
        // The fingerprint in the name lets someone holding several backups tell which account each
        // belongs to.
        return $"jaw-recovery-{user.Key.Fingerprint()}.txt";
    }

    /// <summary>The file body: a title, the warning, the account's fingerprint and creation date, then the phrase.</summary>
    public static string Build(IReadOnlyList<string> words, UserId user, DateTimeOffset createdAt)
    {
        ArgumentNullException.ThrowIfNull(words);
        ArgumentNullException.ThrowIfNull(user);
        // Lines are joined with '\n', the same separator TryExtract splits on. The empty last item
        // leaves a trailing newline.
        return string.Join('\n',
        [
            "Jaw recovery file",
            "",
            "KEEP THIS FILE SECRET. Anyone who has it can take over your Jaw account.",
            "Keep it offline (a USB stick or a printout), not in email or cloud storage.",
            "To restore: open Jaw, choose \"I have a recovery phrase\", and upload this file or type the words.",
            "",
            $"Account fingerprint: {user.Key.Fingerprint()}",
            $"Created: {createdAt:yyyy-MM-dd}",
            "",
            "Recovery phrase:",
            string.Join(' ', words),
            "",
        ]);
    }

    /// <summary>
    /// Finds the phrase in pasted or uploaded text, ignoring the header, the warning and the
    /// fingerprint: the first line made of 24 lowercase ASCII words.
    /// </summary>
    public static bool TryExtract(string text, out string phrase)
    {
        ArgumentNullException.ThrowIfNull(text);
        // A file saved with '\r\n' still works, because Trim removes the leftover '\r'.
        foreach (string line in text.Split('\n'))
        {
            string[] words = line.Trim().Split(' ', StringSplitOptions.RemoveEmptyEntries);
            // A line only counts if it has exactly 24 words, all lowercase ASCII letters. Header
            // lines, a fingerprint line, or a phrase with capitals or a missing word don't match.
            if (words.Length == 24 && words.All(static w => w.All(char.IsAsciiLetterLower)))
            {
                // Runs of spaces are collapsed, so the phrase comes back with single spaces.
                phrase = string.Join(' ', words);
                return true;
            }
        }
        phrase = "";
        return false;
    }
}
