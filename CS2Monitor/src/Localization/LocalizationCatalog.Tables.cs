namespace CS2Monitor.Localization;

public static partial class LocalizationCatalog
{
    /// <summary>
    /// Fills every table once, from the per-language pieces, so that no table is ever null when
    /// Loc first reads it. English is the base every other table falls back to.
    /// </summary>
    static LocalizationCatalog()
    {
        En = EnglishEntries();
        Fr = FrenchEntries();
        Ar = ArabicEntries();
        Es = SpanishEntries();
        Ru = RussianEntries();
        Zh = ChineseEntries();
    }
}
