/*
 * Maps a language code to a merged string table and provides lookups, plural-aware quantity text
 * and right-to-left layout for the UI. Every code passes through Normalize, so regional tags and
 * unknown codes fall back to one of six base codes, with English as the default. ResolveFor lays
 * the chosen language's catalog over English. A lookup therefore returns the translation when it
 * is non-blank, the English text otherwise, and the key itself when neither table holds it. Apply
 * copies the merged table into WPF application resources and then raises LanguageChanged so
 * listeners can re-read their text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Windows;

namespace CS2Monitor.Localization
{
    /// <summary>
    /// One entry for a language picker; ToString returns NativeName, so a control that shows items
    /// through ToString lists each language in its own script.
    /// </summary>
    public sealed class LanguageOption
    {
        public string Code { get; }
        public string NativeName { get; }

        public LanguageOption(string code, string nativeName)
        {
            Code = code;
            NativeName = nativeName;
        }

        public override string ToString() => NativeName;
    }

    public static class Loc
    {
        public const string English = "en";
        public const string French = "fr";
        public const string Arabic = "ar";
        public const string Spanish = "es";
        public const string Russian = "ru";
        public const string Chinese = "zh";

        public const string KeyPrefix = "L10N_";

        /// <summary>
        /// The supported languages in display order; Normalize and IsSupported search this array,
        /// so a language added here also needs a catalog in CatalogFor.
        /// </summary>
        private static readonly LanguageOption[] s_options =
        {
            new LanguageOption(English, "English"),
            new LanguageOption(French, "Français"),
            new LanguageOption(Arabic, "العربية"),
            new LanguageOption(Spanish, "Español"),
            new LanguageOption(Russian, "Русский"),
            new LanguageOption(Chinese, "中文"),
        };

        /// <summary>
        /// Changed only by Apply, which always stores a normalized code, so this is always one of
        /// the six base codes.
        /// </summary>
        public static string CurrentLanguage { get; private set; } = English;

        /// <summary>
        /// Starts as the raw English catalog and is replaced by Apply with the merged table for the
        /// new language.
        /// </summary>
        private static IReadOnlyDictionary<string, string> _resolved = LocalizationCatalog.En;

        /// <summary>
        /// Raised with a null sender, since the class is static, after CurrentLanguage and the
        /// application resources are already updated.
        /// </summary>
        public static event EventHandler? LanguageChanged;

        public static IReadOnlyList<LanguageOption> Supported => s_options;

        public static IReadOnlyList<string> SupportedCodes { get; } = new[]
        {
            English, French, Arabic, Spanish, Russian, Chinese
        };

        public static bool IsRightToLeft => IsRightToLeftFor(CurrentLanguage);

        /// <summary>
        /// An ordinal, case-sensitive comparison, so only the exact lower-case "ar" counts; a tag
        /// such as "ar-EG" must be normalized first.
        /// </summary>
        public static bool IsRightToLeftFor(string language) =>
            string.Equals(language, Arabic, StringComparison.Ordinal);

        /// <summary>
        /// A null element is ignored; otherwise its direction follows CurrentLanguage at the moment
        /// of the call, so it must be called again after a language change.
        /// </summary>
        public static void ApplyFlowDirection(FrameworkElement? element)
        {
            if (element is null) return;
            element.FlowDirection = IsRightToLeft ? FlowDirection.RightToLeft : FlowDirection.LeftToRight;
        }

        public enum PluralCategory
        {
            Zero,
            One,
            Two,
            Few,
            Many,
            Other,
        }

        public static PluralCategory Pluralize(int n) =>
            PluralizeIn(CurrentLanguage, n);

        /// <summary>
        /// Tags are normalized before the rule is picked, so "fr-CA" uses the French rule; French
        /// puts both 0 and 1 in One, while English, Spanish and Chinese put only 1 in One and
        /// everything else in Other.
        /// </summary>
        public static PluralCategory PluralizeIn(string language, int n) =>
            Normalize(language) switch
            {
                Russian => PluralizeRussian(n),
                Arabic => PluralizeArabic(n),
                French => n >= 0 && n <= 1 ? PluralCategory.One : PluralCategory.Other,
                _ => n == 1 ? PluralCategory.One : PluralCategory.Other,
            };

        private static PluralCategory PluralizeArabic(int n)
        {
            // Order matters: 0, 1 and 2 map directly and 3 to 10 give Few; above that, the last
            // two digits decide, so 111 gives Many, 103 gives Few, and 100 or 102 give Other.
            return n switch
            {
                0 => PluralCategory.Zero,
                1 => PluralCategory.One,
                2 => PluralCategory.Two,
                <= 10 => PluralCategory.Few,
                _ when n % 100 >= 11 => PluralCategory.Many,
                _ when n % 100 >= 3 => PluralCategory.Few,
                _ => PluralCategory.Other,
            };
        }

        private static PluralCategory PluralizeRussian(int n)
        {
            // Zero and negative counts return Other before any modulo arithmetic runs.
            if (n <= 0) return PluralCategory.Other;

            // The teens check runs before the last-digit check, so 11 to 14 (and 111 to 114) give
            // Many although they end in 1 to 4; otherwise 21 gives One, 22 gives Few and 25 gives
            // Many.
            int mod100 = n % 100;
            if (mod100 >= 11 && mod100 <= 14)
                return PluralCategory.Many;

            int mod10 = n % 10;
            if (mod10 == 1) return PluralCategory.One;
            if (mod10 >= 2 && mod10 <= 4) return PluralCategory.Few;
            return PluralCategory.Many;
        }

        public static string Quantity(string unitBase, int n) =>
            QuantityIn(CurrentLanguage, unitBase, n);

        public static string QuantityIn(string language, string unitBase, int n)
        {
            var catalog = ResolveFor(Normalize(language));
            var category = PluralizeIn(language, n);
            // The enum name becomes the key suffix, so a base "item" with n = 3 in Russian looks
            // up "item_Few".
            var suffixedKey = unitBase + "_" + category;

            // If the language's merged table lacks the category form, the "_Other" form is used,
            // so every unit needs at least an "_Other" entry.
            string key = catalog.ContainsKey(suffixedKey) ? suffixedKey : unitBase + "_" + PluralCategory.Other;
            // When even the "_Other" entry is missing, the key text itself becomes the template
            // and is shown to the user.
            string template = catalog.TryGetValue(key, out var v) ? v : key;

            // Numbers are formatted with the requested language's culture rather than the thread's
            // UI culture.
            return SafeFormat(UiCultureFor(language), template, n);
        }

        public static string Get(string key) => ResolveIn(CurrentLanguage, key);

        /// <summary>
        /// Each call rebuilds the merged table for the language through ResolveFor; a null or empty
        /// key gives an empty string, and an unknown key is returned unchanged.
        /// </summary>
        public static string ResolveIn(string language, string key)
        {
            if (string.IsNullOrEmpty(key))
                return string.Empty;

            if (!ResolveFor(Normalize(language)).TryGetValue(key, out var value))
                return key;

            return value;
        }

        /// <summary>
        /// The template comes from the current language, but the arguments are formatted with the
        /// thread's CurrentUICulture, not the culture of CurrentLanguage as QuantityIn uses.
        /// </summary>
        public static string Format(string key, params object[] args)
        {
            var template = Get(key);
            if (args is null || args.Length == 0)
                return template;

            return SafeFormat(CultureInfo.CurrentUICulture, template, args);
        }

        /// <summary>
        /// With no arguments the template is returned untouched, so literal braces in argument-free
        /// text are never parsed as placeholders.
        /// </summary>
        private static string SafeFormat(IFormatProvider provider, string template, params object[] args)
        {
            if (args is null || args.Length == 0)
                return template;

            try
            {
                return string.Format(provider, template, args);
            }
            catch (FormatException)
            {
                // A malformed template, or one with a placeholder index beyond the arguments (such
                // as "{2}" with one argument), yields the raw template instead of an exception.
                return template;
            }
        }

        private static IFormatProvider UiCultureFor(string language)
        {
            return Normalize(language) switch
            {
                Arabic => CultureInfo.GetCultureInfo(Arabic),
                French => CultureInfo.GetCultureInfo(French),
                Spanish => CultureInfo.GetCultureInfo(Spanish),
                Russian => CultureInfo.GetCultureInfo(Russian),
                Chinese => CultureInfo.GetCultureInfo(Chinese),
                _ => CultureInfo.GetCultureInfo(English),
            };
        }

        /// <summary>
        /// Only the part before the first '-' or '_' is compared, ignoring case, so "zh_Hans" gives
        /// "zh" and "FR-ca" gives "fr"; blank or unknown codes such as "de" give English.
        /// </summary>
        public static string Normalize(string? code)
        {
            if (string.IsNullOrWhiteSpace(code))
                return English;

            var trimmed = code.Trim();
            var split = trimmed.Split(new[] { '-', '_' })[0];
            foreach (var opt in s_options)
            {
                if (string.Equals(opt.Code, split, StringComparison.OrdinalIgnoreCase))
                    return opt.Code;
            }
            return English;
        }

        /// <summary>
        /// Unlike Normalize, this compares the whole trimmed-free code, so "fr" and "FR" pass while
        /// "fr-CA" or " fr" do not.
        /// </summary>
        public static bool IsSupported(string? code)
        {
            if (string.IsNullOrWhiteSpace(code)) return false;
            foreach (var opt in s_options)
            {
                if (string.Equals(opt.Code, code, StringComparison.OrdinalIgnoreCase))
                    return true;
            }
            return false;
        }

        public static void Apply(string? code)
        {
            var normalized = Normalize(code);
            var catalog = ResolveFor(normalized);

            // The field and property are set before the resources and event, so handlers of
            // LanguageChanged already see the new language.
            _resolved = catalog;
            CurrentLanguage = normalized;

            // Without a running WPF application, as in tests, only the static state changes;
            // otherwise each merged entry is written under its key, and because the merge always
            // holds every English key, all of them are overwritten.
            if (Application.Current is not null)
            {
                var dict = Application.Current.Resources;
                foreach (var kvp in catalog)
                {
                    dict[kvp.Key] = kvp.Value;
                }
            }

            LanguageChanged?.Invoke(null, EventArgs.Empty);
        }

        /// <summary>
        /// English is copied first and translations overlay it; a translated value that is null,
        /// empty or whitespace is skipped, so the English text stays in place for that key.
        /// </summary>
        private static IReadOnlyDictionary<string, string> ResolveFor(string language)
        {
            var primary = CatalogFor(language);
            var merged = new Dictionary<string, string>(LocalizationCatalog.En.Count + primary.Count, StringComparer.Ordinal);

            foreach (var kvp in LocalizationCatalog.En)
                merged[kvp.Key] = kvp.Value;

            foreach (var kvp in primary)
            {
                if (!string.IsNullOrWhiteSpace(kvp.Value))
                    merged[kvp.Key] = kvp.Value;
            }

            return merged;
        }

        /// <summary>
        /// Expects an already normalized code; anything else falls to the English catalog.
        /// </summary>
        private static IReadOnlyDictionary<string, string> CatalogFor(string language)
        {
            return language switch
            {
                French  => LocalizationCatalog.Fr,
                Arabic  => LocalizationCatalog.Ar,
                Spanish => LocalizationCatalog.Es,
                Russian => LocalizationCatalog.Ru,
                Chinese => LocalizationCatalog.Zh,
                _       => LocalizationCatalog.En,
            };
        }
    }
}
