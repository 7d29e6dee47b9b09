/*
 * Holds six static string-to-string lookup tables, exposed through IReadOnlyDictionary, which
 * offers lookups but no members for adding or changing entries.
 */
namespace CS2Monitor.Localization;

public static partial class LocalizationCatalog
{
    /// <summary>
    /// Static readonly fields can be assigned only during type initialization, so these references
    /// stay fixed afterwards.
    /// </summary>
    public static readonly IReadOnlyDictionary<string, string> Ar;
    public static readonly IReadOnlyDictionary<string, string> En;
    public static readonly IReadOnlyDictionary<string, string> Es;
    public static readonly IReadOnlyDictionary<string, string> Fr;
    public static readonly IReadOnlyDictionary<string, string> Ru;
    public static readonly IReadOnlyDictionary<string, string> Zh;
}
