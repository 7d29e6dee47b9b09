namespace CS2Monitor.Localization;

public static partial class LocalizationCatalog
{
    /// <summary>
    /// The Chinese texts, in the English table's key order. A key left out shows the English text.
    /// </summary>
    private static Dictionary<string, string> ChineseEntries() => new(StringComparer.Ordinal)
    {
        ["L10N_Dur_Day_One"] = "{0} 天",
        ["L10N_Dur_Day_Other"] = "{0} 天",
        ["L10N_Dur_DayLeft_One"] = "剩余 {0} 天",
        ["L10N_Dur_DayLeft_Other"] = "剩余 {0} 天",
        ["L10N_Dur_DayRemaining_One"] = "还剩 {0} 天",
        ["L10N_Dur_DayRemaining_Other"] = "还剩 {0} 天",
        ["L10N_Dur_Hour_One"] = "{0} 小时",
        ["L10N_Dur_Hour_Other"] = "{0} 小时",
        ["L10N_Dur_HourLeft_One"] = "剩余 {0} 小时",
        ["L10N_Dur_HourLeft_Other"] = "剩余 {0} 小时",
        ["L10N_Dur_Minute_One"] = "{0} 分钟",
        ["L10N_Dur_Minute_Other"] = "{0} 分钟",
        ["L10N_Dur_MinuteLeft_One"] = "剩余 {0} 分钟",
        ["L10N_Dur_MinuteLeft_Other"] = "剩余 {0} 分钟",
    };
}
