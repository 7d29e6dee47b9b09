/*
 * Decides whether a status text is one of the two localized "checking" messages by turning each
 * template into a prefix and suffix around its placeholder. Blank text never matches.
 */
using CS2Monitor.Localization;

namespace CS2Monitor.ViewModels;

public static class SteamStatusMessage
{
    public static bool IsChecking(string message)
    {
        if (string.IsNullOrWhiteSpace(message))
            return false;

        return Matches("L10N_Steam_Checking", message) || Matches("L10N_Dash_RefreshAllStarted", message);
    }

    private static bool Matches(string key, string message)
    {
        const string marker = "\u0001";
        var template = Loc.Format(key, marker);
        var index = template.IndexOf(marker, StringComparison.Ordinal);
        // A template without the marker has no placeholder, so only an exact match counts.
        if (index < 0)
            return string.Equals(template, message, StringComparison.Ordinal);

        var prefix = template.Substring(0, index);
        var suffix = template.Substring(index + marker.Length);
        return message.StartsWith(prefix, StringComparison.Ordinal) && message.EndsWith(suffix, StringComparison.Ordinal);
    }
}
