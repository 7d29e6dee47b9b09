namespace CS2Monitor.Localization;

public static partial class LocalizationCatalog
{
    /// <summary>
    /// The Spanish texts, in the English table's key order. A key left out shows the English text.
    /// </summary>
    private static Dictionary<string, string> SpanishEntries() => new(StringComparer.Ordinal)
    {
        ["L10N_Dur_Day_One"] = "{0} día",
        ["L10N_Dur_Day_Other"] = "{0} días",
        ["L10N_Dur_DayLeft_One"] = "Queda {0} día",
        ["L10N_Dur_DayLeft_Other"] = "Quedan {0} días",
        ["L10N_Dur_DayRemaining_One"] = "{0} día restante",
        ["L10N_Dur_DayRemaining_Other"] = "{0} días restantes",
        ["L10N_Dur_Hour_One"] = "{0} hora",
        ["L10N_Dur_Hour_Other"] = "{0} horas",
        ["L10N_Dur_HourLeft_One"] = "Queda {0} hora",
        ["L10N_Dur_HourLeft_Other"] = "Quedan {0} horas",
        ["L10N_Dur_Minute_One"] = "{0} minuto",
        ["L10N_Dur_Minute_Other"] = "{0} minutos",
        ["L10N_Dur_MinuteLeft_One"] = "Queda {0} minuto",
        ["L10N_Dur_MinuteLeft_Other"] = "Quedan {0} minutos",
    };
}
