namespace CS2Monitor.Localization;

public static partial class LocalizationCatalog
{
    /// <summary>
    /// The Arabic texts, in the English table's key order. A key left out shows the English text.
    /// </summary>
    private static Dictionary<string, string> ArabicEntries() => new(StringComparer.Ordinal)
    {
        ["L10N_Dur_Day_Zero"] = "{0} يوم",
        ["L10N_Dur_Day_One"] = "يوم واحد",
        ["L10N_Dur_Day_Two"] = "يومان",
        ["L10N_Dur_Day_Few"] = "{0} أيام",
        ["L10N_Dur_Day_Many"] = "{0} يومًا",
        ["L10N_Dur_Day_Other"] = "{0} يوم",
        ["L10N_Dur_DayLeft_Zero"] = "المتبقي: {0} يوم",
        ["L10N_Dur_DayLeft_One"] = "المتبقي: يوم واحد",
        ["L10N_Dur_DayLeft_Two"] = "المتبقي: يومان",
        ["L10N_Dur_DayLeft_Few"] = "المتبقي: {0} أيام",
        ["L10N_Dur_DayLeft_Many"] = "المتبقي: {0} يومًا",
        ["L10N_Dur_DayLeft_Other"] = "المتبقي: {0} يوم",
        ["L10N_Dur_DayRemaining_Zero"] = "يتبقى {0} يوم",
        ["L10N_Dur_DayRemaining_One"] = "يتبقى يوم واحد",
        ["L10N_Dur_DayRemaining_Two"] = "يتبقى يومان",
        ["L10N_Dur_DayRemaining_Few"] = "تتبقى {0} أيام",
        ["L10N_Dur_DayRemaining_Many"] = "يتبقى {0} يومًا",
        ["L10N_Dur_DayRemaining_Other"] = "يتبقى {0} يوم",
        ["L10N_Dur_Hour_Zero"] = "{0} ساعة",
        ["L10N_Dur_Hour_One"] = "ساعة واحدة",
        ["L10N_Dur_Hour_Two"] = "ساعتان",
        ["L10N_Dur_Hour_Few"] = "{0} ساعات",
        ["L10N_Dur_Hour_Many"] = "{0} ساعة",
        ["L10N_Dur_Hour_Other"] = "{0} ساعة",
        ["L10N_Dur_HourLeft_Zero"] = "المتبقي: {0} ساعة",
        ["L10N_Dur_HourLeft_One"] = "المتبقي: ساعة واحدة",
        ["L10N_Dur_HourLeft_Two"] = "المتبقي: ساعتان",
        ["L10N_Dur_HourLeft_Few"] = "المتبقي: {0} ساعات",
        ["L10N_Dur_HourLeft_Many"] = "المتبقي: {0} ساعة",
        ["L10N_Dur_HourLeft_Other"] = "المتبقي: {0} ساعة",
        ["L10N_Dur_Minute_Zero"] = "{0} دقيقة",
        ["L10N_Dur_Minute_One"] = "دقيقة واحدة",
        ["L10N_Dur_Minute_Two"] = "دقيقتان",
        ["L10N_Dur_Minute_Few"] = "{0} دقائق",
        ["L10N_Dur_Minute_Many"] = "{0} دقيقة",
        ["L10N_Dur_Minute_Other"] = "{0} دقيقة",
        ["L10N_Dur_MinuteLeft_Zero"] = "المتبقي: {0} دقيقة",
        ["L10N_Dur_MinuteLeft_One"] = "المتبقي: دقيقة واحدة",
        ["L10N_Dur_MinuteLeft_Two"] = "المتبقي: دقيقتان",
        ["L10N_Dur_MinuteLeft_Few"] = "المتبقي: {0} دقائق",
        ["L10N_Dur_MinuteLeft_Many"] = "المتبقي: {0} دقيقة",
        ["L10N_Dur_MinuteLeft_Other"] = "المتبقي: {0} دقيقة",
    };
}
