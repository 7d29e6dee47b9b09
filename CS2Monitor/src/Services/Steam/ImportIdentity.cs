using System;

namespace CS2Monitor.Services.Steam
{
    /// <summary>
    /// Chooses display names for Steam accounts: the persona name, else the account
    /// name, else a placeholder built from the SteamID, so an account is never shown
    /// by its raw id alone.
    /// </summary>
    public static class ImportIdentity
    {
        public static string Placeholder(string steamId64) => "Steam " + steamId64;

        public static string Placeholder(ulong steamId64) =>
            Placeholder(steamId64.ToString(System.Globalization.CultureInfo.InvariantCulture));

        /// <summary>
        /// The name a new account record starts with: the persona name from the token
        /// handoff, else the account name, else the placeholder.
        /// </summary>
        public static string SeedName(string? personaName, string? accountName, string steamId64)
        {
            if (!string.IsNullOrWhiteSpace(personaName))
                return personaName!.Trim();
            if (!string.IsNullOrWhiteSpace(accountName))
                return accountName!.Trim();
            return Placeholder(steamId64);
        }

        /// <summary>
        /// Keep a real name on refresh: a persona/account-name fallback on the first
        /// string must not be replaced by a profile response that failed to read a
        /// name and came back with the placeholder.
        /// </summary>
        public static string BetterName(string? first, string? second, string steamId64)
        {
            var a = (first ?? string.Empty).Trim();
            var b = (second ?? string.Empty).Trim();
            // Real names win in argument order, and a placeholder is only used when neither side
            // has a real name.
            if (a.Length > 0 && !IsPlaceholder(a, steamId64))
                return a;
            if (b.Length > 0 && !IsPlaceholder(b, steamId64))
                return b;
            if (a.Length > 0)
                return a;
            if (b.Length > 0)
                return b;
            return Placeholder(steamId64);
        }

        /// <summary>
        /// A placeholder is blank, or it ends with the SteamID and has "steam" (any case) before
        /// it. A name equal to the bare id alone does not count. For example, "Steam 7656…" and
        /// "[steam] 7656…" both match.
        /// </summary>
        public static bool IsPlaceholder(string name, string steamId64) =>
            string.IsNullOrWhiteSpace(name) ||
            name.Trim().Length > steamId64.Length &&
            name.Trim().EndsWith(steamId64, StringComparison.Ordinal) &&
            name.Trim()[..^steamId64.Length].IndexOf("steam", StringComparison.OrdinalIgnoreCase) >= 0;

        /// <summary>
        /// Returns the trimmed profile display name, or null when the response carries no
        /// usable name (empty, or the SteamID echoed back) so the caller keeps the name it
        /// already had.
        /// </summary>
        public static string? NameFromProfile(string? displayName, string steamId64)
        {
            if (string.IsNullOrWhiteSpace(displayName))
                return null;
            var trimmed = displayName!.Trim();
            // A name that just echoes the SteamID is treated as no name.
            return string.Equals(trimmed, steamId64, StringComparison.Ordinal) ? null : trimmed;
        }
    }
}
