namespace CS2Monitor.Localization;

public static partial class LocalizationCatalog
{
    /// <summary>
    /// The Russian texts, in the English table's key order. A key left out shows the English text.
    /// </summary>
    private static Dictionary<string, string> RussianEntries() => new(StringComparer.Ordinal)
    {
        ["L10N_Dur_Day_One"] = "{0} день",
        ["L10N_Dur_Day_Few"] = "{0} дня",
        ["L10N_Dur_Day_Many"] = "{0} дней",
        ["L10N_Dur_Day_Other"] = "{0} дней",
        ["L10N_Dur_DayLeft_One"] = "Остался {0} день",
        ["L10N_Dur_DayLeft_Few"] = "Осталось {0} дня",
        ["L10N_Dur_DayLeft_Many"] = "Осталось {0} дней",
        ["L10N_Dur_DayLeft_Other"] = "Осталось {0} дней",
        ["L10N_Dur_DayRemaining_One"] = "остался {0} день",
        ["L10N_Dur_DayRemaining_Few"] = "осталось {0} дня",
        ["L10N_Dur_DayRemaining_Many"] = "осталось {0} дней",
        ["L10N_Dur_DayRemaining_Other"] = "осталось {0} дней",
        ["L10N_Dur_Hour_One"] = "{0} час",
        ["L10N_Dur_Hour_Few"] = "{0} часа",
        ["L10N_Dur_Hour_Many"] = "{0} часов",
        ["L10N_Dur_Hour_Other"] = "{0} часов",
        ["L10N_Dur_HourLeft_One"] = "Остался {0} час",
        ["L10N_Dur_HourLeft_Few"] = "Осталось {0} часа",
        ["L10N_Dur_HourLeft_Many"] = "Осталось {0} часов",
        ["L10N_Dur_HourLeft_Other"] = "Осталось {0} часов",
        ["L10N_Dur_Minute_One"] = "{0} минута",
        ["L10N_Dur_Minute_Few"] = "{0} минуты",
        ["L10N_Dur_Minute_Many"] = "{0} минут",
        ["L10N_Dur_Minute_Other"] = "{0} минут",
        ["L10N_Dur_MinuteLeft_One"] = "Осталась {0} минута",
        ["L10N_Dur_MinuteLeft_Few"] = "Осталось {0} минуты",
        ["L10N_Dur_MinuteLeft_Many"] = "Осталось {0} минут",
        ["L10N_Dur_MinuteLeft_Other"] = "Осталось {0} минут",
    };
}
