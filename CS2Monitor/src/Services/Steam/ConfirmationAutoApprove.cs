/*
 * Picks the first enabled auto-approve rule that fits a Steam confirmation, or returns null when
 * none fits or either input is null. Each rule must pass three checks: account, kind and pattern.
 * A blank account, kind or pattern on a rule acts as a wildcard. Kind and pattern are
 * case-insensitive substring searches, while the account id must match exactly.
 */
using System.Collections.Generic;
using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

public static class ConfirmationAutoApprove
{
    public static AutoApproveRule? Match(IEnumerable<AutoApproveRule> rules, SteamConfirmation confirmation, string? accountSteamId64)
    {
        if (rules is null || confirmation is null)
            return null;

        // Rules are tried in sequence order, so the first passing rule wins and later ones are
        // never examined; null entries are skipped.
        foreach (var rule in rules)
        {
            if (rule is null || !rule.Enabled)
                continue;
            if (!AccountApplies(rule, accountSteamId64))
                continue;
            if (!KindApplies(rule, confirmation))
                continue;
            if (!PatternApplies(rule, confirmation))
                continue;
            return rule;
        }

        return null;
    }

    private static bool AccountApplies(AutoApproveRule rule, string? accountSteamId64)
        => string.IsNullOrWhiteSpace(rule.AccountSteamId64)
           || string.Equals(rule.AccountSteamId64, accountSteamId64, StringComparison.Ordinal);

    private static bool KindApplies(AutoApproveRule rule, SteamConfirmation confirmation)
        => string.IsNullOrWhiteSpace(rule.Kind) || Contains(confirmation.TypeName, rule.Kind);

    private static bool PatternApplies(AutoApproveRule rule, SteamConfirmation confirmation)
    {
        if (string.IsNullOrWhiteSpace(rule.Pattern))
            return true;

        return Contains(confirmation.Detail, rule.Pattern)
               || Contains(confirmation.TypeName, rule.Pattern)
               || Contains(confirmation.Creator, rule.Pattern);
    }

    private static bool Contains(string? haystack, string needle)
        => !string.IsNullOrEmpty(haystack)
           && haystack.Contains(needle, StringComparison.OrdinalIgnoreCase);
}
