/*
 * Creates and checks license keys made of four hyphen-separated groups of four characters from a
 * 32-symbol alphabet. Generation uses cryptographic random bytes, while validation and
 * normalization trim and uppercase the input before testing it against one shared pattern.
 */
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace CS2Monitor.Contracts.Common;

public static class LicenseKey
{
    public const int Groups = 4;
    public const int GroupLength = 4;

    /// <summary>
    /// The 32 symbols leave out I, O, 0 and 1, and they must stay in step with the character
    /// classes in FormatPattern.
    /// </summary>
    private const string Alphabet = "ABCDEFGHJKLMNPQRSTUVWXYZ23456789";

    private static readonly Regex FormatPattern = new(
        @"^[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}-[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}-[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}-[ABCDEFGHJKLMNPQRSTUVWXYZ23456789]{4}$",
        RegexOptions.Compiled);

    public static string Generate()
    {
        // Four groups of four characters plus three hyphens give a capacity of 19.
        var sb = new StringBuilder(Groups * (GroupLength + 1) - 1);
        var bytes = RandomNumberGenerator.GetBytes(Groups * GroupLength);
        for (var g = 0; g < Groups; g++)
        {
            if (g > 0) sb.Append('-');
            for (var i = 0; i < GroupLength; i++)
            {
                // Because 256 is divisible by 32, every symbol is equally likely; for example,
                // byte 200 gives index 8, which is 'J'.
                var idx = bytes[g * GroupLength + i] % Alphabet.Length;
                sb.Append(Alphabet[idx]);
            }
        }
        return sb.ToString();
    }

    public static bool IsValidFormat(string? key)
        => !string.IsNullOrWhiteSpace(key) && FormatPattern.IsMatch(key.Trim().ToUpperInvariant());

    public static string? Normalize(string? key)
    {
        if (string.IsNullOrWhiteSpace(key)) return null;
        var k = key.Trim().ToUpperInvariant();
        // Returns the trimmed, uppercased key only when it matches the pattern, and null
        // otherwise.
        return FormatPattern.IsMatch(k) ? k : null;
    }
}
