namespace CS2Monitor.Data.Models;

/// <summary>Ban level by length; the numeric value is the level number shown to the user.</summary>
public enum BanLevel
{
    Unknown = 0,
    Level1 = 1,
    Level2 = 2,
    Level3 = 3,
    Level4 = 4
}

/// <summary>
/// Turns a ban's length into its level, with the same lower bounds as the card's level text:
/// 24 hours, 7, 31 and 181 days.
/// </summary>
public static class BanLevelRules
{
    public static BanLevel FromDuration(TimeSpan duration) => duration switch
    {
        { TotalDays: >= 181 } => BanLevel.Level4,
        { TotalDays: >= 31 } => BanLevel.Level3,
        { TotalDays: >= 7 } => BanLevel.Level2,
        { TotalHours: >= 24 } => BanLevel.Level1,
        _ => BanLevel.Unknown
    };
}
