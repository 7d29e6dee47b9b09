namespace CS2Monitor.Localization;

public static partial class LocalizationCatalog
{
    /// <summary>
    /// The French texts, in the English table's key order. A key left out shows the English text.
    /// </summary>
    private static Dictionary<string, string> FrenchEntries() => new(StringComparer.Ordinal)
    {
        ["L10N_Dur_Day_One"] = "{0} jour",
        ["L10N_Dur_Day_Other"] = "{0} jours",
        ["L10N_Dur_DayLeft_One"] = "Encore {0} jour",
        ["L10N_Dur_DayLeft_Other"] = "Encore {0} jours",
        ["L10N_Dur_DayRemaining_One"] = "{0} jour restant",
        ["L10N_Dur_DayRemaining_Other"] = "{0} jours restants",
        ["L10N_Dur_Hour_One"] = "{0} heure",
        ["L10N_Dur_Hour_Other"] = "{0} heures",
        ["L10N_Dur_HourLeft_One"] = "Encore {0} heure",
        ["L10N_Dur_HourLeft_Other"] = "Encore {0} heures",
        ["L10N_Dur_Minute_One"] = "{0} minute",
        ["L10N_Dur_Minute_Other"] = "{0} minutes",
        ["L10N_Dur_MinuteLeft_One"] = "Encore {0} minute",
        ["L10N_Dur_MinuteLeft_Other"] = "Encore {0} minutes",
    };
}
