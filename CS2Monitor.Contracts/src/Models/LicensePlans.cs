/*
 * Defines the plan identifier strings and turns them into display labels.
 */
namespace CS2Monitor.Contracts.Models;

public static class LicensePlans
{
    public const string Daily1      = "1_day";
    public const string Weekly7     = "7_days";
    public const string Monthly30   = "30_days";
    public const string Quarterly90  = "90_days";
    public const string HalfYear180  = "180_days";
    public const string Yearly365    = "365_days";
    public const string Lifetime     = "lifetime";
    public const string Custom       = "custom";

    /// <summary>
    /// Matching is exact and case-sensitive, so any unknown or differently cased value, and null,
    /// shows as "Custom".
    /// </summary>
    public static string DisplayName(string plan) => plan switch
    {
        Daily1     => "1 Day",
        Weekly7    => "7 Days",
        Monthly30  => "30 Days",
        Quarterly90 => "90 Days",
        HalfYear180 => "180 Days",
        Yearly365  => "365 Days",
        Lifetime   => "Lifetime",
        _          => "Custom"
    };

    /// <summary>
    /// Unlike DisplayName, this ignores case, so "LIFETIME" counts as lifetime here yet displays as
    /// "Custom".
    /// </summary>
    public static bool IsLifetime(string plan) => string.Equals(plan, Lifetime, StringComparison.OrdinalIgnoreCase);
}
