/*
 * Converts bytes to lowercase, unpadded base32 text and back through an int bit buffer, five bits
 * per character. Decode wraps TryDecode and throws where it returns false.
 */
using System;

namespace Jaw.Core.Encoding;

/// <summary>Lowercase, unpadded base32; decoding accepts either case.</summary>
public static class Base32
{
    private const string Alphabet = "abcdefghijklmnopqrstuvwxyz234567";

    public static string Encode(ReadOnlySpan<byte> data)
    {
        if (data.IsEmpty) return string.Empty;
        // Rounds up to whole characters: 2 bytes are 16 bits, giving (16+4)/5 = 4 characters.
        var chars = new char[(data.Length * 8 + 4) / 5];
        int buffer = 0, bits = 0, count = 0;

        foreach (var b in data)
        {
            buffer = (buffer << 8) | b;
            bits += 8;
            while (bits >= 5)
                chars[count++] = Alphabet[(buffer >> (bits -= 5)) & 31];
        }
        // Leftover bits are shifted to the top of the last character and zero-filled below.
        if (bits > 0)
            chars[count++] = Alphabet[(buffer << (5 - bits)) & 31];

        return new string(chars, 0, count);
    }

    public static bool TryDecode(string text, out byte[] result)
    {
        ArgumentNullException.ThrowIfNull(text);
        // Rounds down, so trailing bits under eight are dropped: 4 characters are 20 bits, giving
        // 2 bytes.
        var bytes = new byte[text.Length * 5 / 8];
        int buffer = 0, bits = 0, count = 0;

        foreach (var original in text)
        {
            char c = char.ToLowerInvariant(original);
            int v = c switch
            {
                >= 'a' and <= 'z' => c - 'a',
                >= '2' and <= '7' => c - '2' + 26,
                _ => -1
            };
            // Any character outside the alphabet, including '=' padding, fails with an empty
            // result.
            if (v < 0) { result = []; return false; }
            buffer = (buffer << 5) | v;
            bits += 5;
            if (bits >= 8)
            {
                bytes[count++] = (byte)(buffer >> (bits -= 8));
            }
        }
        result = bytes;
        return true;
    }

    public static byte[] Decode(string text) =>
        TryDecode(text, out var result) ? result : throw new FormatException("Invalid base32 text.");
}
