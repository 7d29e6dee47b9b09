/*
 * Turns free-typed tag text into a clean list: input is split on commas, semicolons, pipes and
 * line breaks, trimmed, cut to MaxTagLength, deduplicated ignoring case and capped at MaxTagCount,
 * and Parse, Join and Matches all go through Normalize.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace CS2Monitor.Services;

/// <summary>
/// Rules shared by the player tag editor and the History tag filter. Tags are typed comma-separated,
/// so one place handles splitting and the caps for both.
/// </summary>
public static class TagRules
{
    public const int MaxTagLength = 64;
    public const int MaxTagCount = 32;

    private static readonly char[] Separators = [',', ';', '|', '\n', '\r'];

    public static List<string> Normalize(IEnumerable<string>? names)
    {
        var result = new List<string>();
        if (names is null) return result;
        var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        foreach (var raw in names)
        {
            if (string.IsNullOrWhiteSpace(raw)) continue;
            foreach (var part in raw.Split(Separators, StringSplitOptions.RemoveEmptyEntries))
            {
                var clean = part.Trim();
                if (clean.Length == 0) continue;
                // Overlong tags are truncated rather than dropped, and the duplicate check runs on
                // the truncated text, so two tags sharing their first 64 characters collapse into
                // one.
                if (clean.Length > MaxTagLength) clean = clean[..MaxTagLength];
                if (seen.Add(clean))
                {
                    result.Add(clean);
                    // Stops at the 32nd distinct tag; among duplicates that differ only in case,
                    // the first spelling is kept.
                    if (result.Count >= MaxTagCount) return result;
                }
            }
        }
        return result;
    }

    public static List<string> Parse(string? raw) => Normalize([raw ?? string.Empty]);

    public static string Join(IEnumerable<string>? names)
    {
        var clean = Normalize(names);
        return clean.Count == 0 ? string.Empty : string.Join(", ", clean);
    }

    public static bool Matches(string? tags, string? query)
    {
        if (string.IsNullOrWhiteSpace(query)) return true;
        if (string.IsNullOrWhiteSpace(tags)) return false;
        var needle = query.Trim();
        // Substring match with case ignored, so the query "awp" matches a stored tag "AWP main".
        return Parse(tags).Any(tag => tag.Contains(needle, StringComparison.OrdinalIgnoreCase));
    }
}
