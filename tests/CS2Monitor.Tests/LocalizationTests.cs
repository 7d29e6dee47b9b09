using System.Globalization;
using System.Text.RegularExpressions;
using CS2Monitor.Localization;

namespace CS2Monitor.Tests;

/// <summary>
/// Holds the six tables against the keys the app's own sources use, and checks the lookup rules of
/// Loc that they rest on: plural forms, language codes and the fall back to English. Loc.Apply
/// writes into WPF's application resources, so the tests go through the calls that take the
/// language explicitly.
/// </summary>
public sealed class LocalizationTests
{
    /// <summary>
    /// Any identifier starting L10N_ counts as a key wherever it stands: in a string, in XAML or in
    /// a comment.
    /// </summary>
    private static readonly Regex KeyPattern = new(@"\bL10N_[A-Za-z0-9_]+");

    private static readonly Dictionary<string, IReadOnlyDictionary<string, string>> Tables = new()
    {
        [Loc.English] = LocalizationCatalog.En,
        [Loc.French] = LocalizationCatalog.Fr,
        [Loc.Arabic] = LocalizationCatalog.Ar,
        [Loc.Spanish] = LocalizationCatalog.Es,
        [Loc.Russian] = LocalizationCatalog.Ru,
        [Loc.Chinese] = LocalizationCatalog.Zh,
    };

    /// <summary>
    /// Read once and shared by every test in the class, since walking the source tree is the slow
    /// step.
    /// </summary>
    private static readonly Lazy<List<string>> Sources = new(ReadSources);

    private static List<string> ReadSources()
    {
        var dir = new DirectoryInfo(AppContext.BaseDirectory);
        // Walks up from the test output folder to the folder that holds the solution file. If no
        // such folder exists, dir ends up null and the assert below fails.
        while (dir is not null && !File.Exists(Path.Combine(dir.FullName, "CS2Monitor.sln")))
            dir = dir.Parent;
        Assert.NotNull(dir);
        var src = Path.Combine(dir.FullName, "CS2Monitor", "src");
        // The tables themselves name every key; only the code that reads them counts.
        var tables = Path.Combine(src, "Localization") + Path.DirectorySeparatorChar;
        // Only .cs and .xaml files count, compared ordinally. The trailing separator on tables
        // keeps a sibling folder whose name merely starts with "Localization" in the scan.
        return Directory.EnumerateFiles(src, "*", SearchOption.AllDirectories)
            .Where(f => f.EndsWith(".cs", StringComparison.Ordinal) || f.EndsWith(".xaml", StringComparison.Ordinal))
            .Where(f => !f.StartsWith(tables, StringComparison.Ordinal))
            .Select(File.ReadAllText)
            .ToList();
    }

    /// <summary>
    /// Only a string literal passed as the first argument to Quantity is taken as a plural base. A
    /// base passed through a variable is not seen here.
    /// </summary>
    private static HashSet<string> PluralBases() => Sources.Value
        .SelectMany(text => Regex.Matches(text, @"\bQuantity\(\s*""(L10N_[A-Za-z0-9_]+)""").Select(m => m.Groups[1].Value))
        .ToHashSet();

    /// <summary>
    /// A key is a plural form when it ends in _ plus a category name and English holds the same
    /// base with _Other. For example, "L10N_X_Few" drops "Few" and checks for "L10N_X_Other". This
    /// lets Russian and Arabic carry forms English never has.
    /// </summary>
    private static bool IsPluralForm(string key) =>
        Enum.GetNames<Loc.PluralCategory>().Any(form =>
            key.EndsWith("_" + form, StringComparison.Ordinal)
            && LocalizationCatalog.En.ContainsKey(key[..^form.Length] + nameof(Loc.PluralCategory.Other)));

    [Fact]
    public void EveryKeyTheCodeUsesHasAnEnglishText()
    {
        var bases = PluralBases();
        // Guards against a pattern that finds no Quantity call, which would let the check below
        // pass on nothing.
        Assert.NotEmpty(bases);
        var missing = Sources.Value
            .SelectMany(text => KeyPattern.Matches(text).Select(m => m.Value))
            .Distinct()
            .SelectMany(key => bases.Contains(key) ? new[] { key + "_One", key + "_Other" } : new[] { key })
            .Where(key => !LocalizationCatalog.En.ContainsKey(key))
            .ToList();

        Assert.Empty(missing);
    }

    [Fact]
    public void NoTableHasABlankTextOrAKeyEnglishLacks()
    {
        // English is in Tables too, so it is also held to having no blank or whitespace-only text.
        var faults = Tables
            .SelectMany(table => table.Value
                .Where(e => string.IsNullOrWhiteSpace(e.Value)
                            || !(LocalizationCatalog.En.ContainsKey(e.Key) || IsPluralForm(e.Key)))
                .Select(e => table.Key + ": " + e.Key))
            .ToList();

        Assert.Empty(faults);
    }

    [Fact]
    public void EveryFormatTemplateTakesTheArgumentsItsCallersPass()
    {
        // Distinct works on (key, count) pairs, so a key called with two different argument counts
        // is checked once for each.
        var calls = Sources.Value.SelectMany(FormatCalls).Distinct().ToList();
        Assert.NotEmpty(calls);

        var faults = new List<string>();
        foreach (var (language, table) in Tables)
        {
            foreach (var (key, count) in calls)
            {
                // A key a table lacks falls back to English, and English is checked when its own
                // table comes round.
                if (!table.TryGetValue(key, out var template)) continue;
                try
                {
                    // string.Format throws FormatException when a placeholder index is not below
                    // count, or when the braces are malformed. Null arguments format as empty, so
                    // only the indices matter. Unused arguments pass.
                    string.Format(CultureInfo.InvariantCulture, template, new object?[count]);
                }
                catch (FormatException)
                {
                    faults.Add($"{language}: {key} with {count} argument(s)");
                }
            }
        }

        Assert.Empty(faults);
    }

    /// <summary>
    /// Each Loc.Format call: the keys written in its first argument (a ternary may name two) and
    /// the number of arguments after it.
    /// </summary>
    private static IEnumerable<(string Key, int Count)> FormatCalls(string text)
    {
        foreach (Match call in Regex.Matches(text, @"\bLoc\.Format\("))
        {
            // call.Index + call.Length is the position just past the opening parenthesis.
            var args = SplitArguments(text, call.Index + call.Length);
            foreach (Match key in KeyPattern.Matches(args[0]))
                yield return (key.Value, args.Count - 1);
        }
    }

    /// <summary>Splits an argument list at its top-level commas, up to its closing parenthesis.</summary>
    private static List<string> SplitArguments(string text, int start)
    {
        var args = new List<string>();
        int depth = 0, from = start;
        for (int i = start; i < text.Length; i++)
        {
            char c = text[i];
            // Everything inside a string or char literal is skipped, and a backslash skips the
            // character after it, so commas and brackets in literals neither split nor nest.
            if (c is '"' or '\'')
            {
                for (i++; i < text.Length && text[i] != c; i++)
                    if (text[i] == '\\') i++;
            }
            else if (c is '(' or '[' or '{')
            {
                depth++;
            }
            else if (c is ')' or ']' or '}')
            {
                // The closer that takes depth below zero is the call's own parenthesis, and it
                // ends the last argument. For example, ("K", a, f(b, c)) gives three arguments, so
                // count is 2. If no closer is found, the last argument is never added.
                if (--depth >= 0) continue;
                args.Add(text[from..i]);
                break;
            }
            else if (c == ',' && depth == 0)
            {
                args.Add(text[from..i]);
                from = i + 1;
            }
        }
        return args;
    }

    [Theory]
    [InlineData(Loc.Russian, 0, "Other")]
    [InlineData(Loc.Russian, 1, "One")]
    [InlineData(Loc.Russian, 2, "Few")]
    [InlineData(Loc.Russian, 5, "Many")]
    [InlineData(Loc.Arabic, 0, "Zero")]
    [InlineData(Loc.Arabic, 1, "One")]
    [InlineData(Loc.Arabic, 2, "Two")]
    [InlineData(Loc.Arabic, 5, "Few")]
    [InlineData(Loc.Arabic, 11, "Many")]
    [InlineData(Loc.Arabic, 101, "Other")]
    [InlineData(Loc.French, 1, "One")]
    [InlineData(Loc.French, 2, "Other")]
    [InlineData(Loc.English, 1, "One")]
    [InlineData(Loc.English, 2, "Other")]
    public void QuantityTakesThePluralFormTheLanguageRuleNames(string language, int n, string form)
    {
        Assert.Equal(form, Loc.PluralizeIn(language, n).ToString());
        // ResolveIn falls back to English, so a language missing this form is compared against the
        // English text here. The test below catches that case.
        foreach (var unitBase in PluralBases())
        {
            var template = Loc.ResolveIn(language, unitBase + "_" + form);
            Assert.Equal(string.Format(CultureInfo.GetCultureInfo(language), template, n), Loc.QuantityIn(language, unitBase, n));
        }
    }

    /// <summary>
    /// English lies under every table, so a translated base that lacks a form its language's rule
    /// picks (Chinese _One, say) would show the English text for that count.
    /// </summary>
    [Fact]
    public void ATranslatedPluralBaseHasEveryFormItsLanguageRulePicks()
    {
        var faults = new List<string>();
        foreach (var (language, table) in Tables)
        {
            // 0 to 199 reaches every form the theory above pins down, including Arabic Many at 11
            // and Other at 101.
            var forms = Enumerable.Range(0, 200).Select(n => Loc.PluralizeIn(language, n)).Distinct().ToList();
            // Only bases the table translates, meaning those with an _Other form, must be
            // complete. Any other base shows English for every count.
            foreach (var unitBase in PluralBases().Where(b => table.ContainsKey(b + "_Other")))
                faults.AddRange(forms.Where(f => !table.ContainsKey($"{unitBase}_{f}")).Select(f => $"{language}: {unitBase}_{f}"));
        }

        Assert.Empty(faults);
    }

    [Theory]
    [InlineData("fr-CA", Loc.French, false)]
    [InlineData("AR", Loc.Arabic, true)]
    [InlineData("de-DE", Loc.English, false)]
    [InlineData("", Loc.English, false)]
    public void LanguageCodesNormalizeToASupportedLanguageOrEnglish(string? code, string normalized, bool supported)
    {
        // "fr-CA" maps to French yet is not itself a supported code. Case does not matter ("AR"),
        // and an unknown or empty code maps to English.
        Assert.Equal(normalized, Loc.Normalize(code));
        Assert.Equal(supported, Loc.IsSupported(code));
    }

    [Fact]
    public void AMissingTranslationShowsTheEnglishText()
    {
        foreach (var (language, table) in Tables)
        {
            // Language-neutral texts such as "CS2" are left to English in every other table.
            if (language != Loc.English)
                Assert.Contains(LocalizationCatalog.En.Keys, key => !table.ContainsKey(key));
            foreach (var (key, english) in LocalizationCatalog.En)
                Assert.Equal(table.TryGetValue(key, out var own) ? own : english, Loc.ResolveIn(language, key));
        }
        // A key no table holds comes back unchanged as its own text.
        Assert.Equal("L10N_No_Such_Key", Loc.ResolveIn(Loc.French, "L10N_No_Such_Key"));
    }
}
