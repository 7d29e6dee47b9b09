/*
 * Reads matchmaking statistics for Premier, Wingman and Competitive play out of an HTML page into
 * a MatchmakingData object. Parse makes three passes over the same page in a fixed order: flat
 * JSON objects, then HTML tables, then text lines with the tags stripped. Each pass writes into
 * one shared object held by ParseState, so a field found by a later pass replaces whatever an
 * earlier pass set. Labels are normalized and routed by ApplyNormalized, which picks the target
 * field from alias lists and a mode scope of "premier", "wingman" or empty. Competitive map tables
 * skip that routing and are summed row by row.
 */
using System.Globalization;
using System.Net;
using System.Text.Json;
using System.Text.RegularExpressions;
using CS2Monitor.Data.Models;

namespace CS2Monitor.Services.Steam;

public static class SteamPersonalGameDataParser
{
    /// <summary>
    /// Script and style blocks are removed before the text pass so their contents cannot turn into
    /// key/value lines.
    /// </summary>
    private static readonly Regex ScriptStyle = new("<script[\\s\\S]*?</script>|<style[\\s\\S]*?</style>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex HeadingTag = new("<h[1-6][^>]*>([\\s\\S]*?)</h[1-6]>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TableTag = new("<table[^>]*>([\\s\\S]*?)</table>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex TrTag = new("<tr[^>]*>([\\s\\S]*?)</tr>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex CellTag = new("<(td|th)[^>]*>([\\s\\S]*?)</(?:td|th)>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Line breaks and closing block tags become newlines, so each block ends up on its own text
    /// line once the remaining tags are stripped.
    /// </summary>
    private static readonly Regex BlockToNewline = new("<(br|/div|/li|/tr|/p|/h[1-6])[^>]*>", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    private static readonly Regex AnyTag = new("<[^>]+>", RegexOptions.Compiled);
    /// <summary>
    /// The label cannot contain a colon, so it stops at the first colon on the line. A value with
    /// colons of its own, such as a time of day, keeps them. Label length is capped at 120
    /// characters.
    /// </summary>
    private static readonly Regex KeyValueLine = new(@"^\s*(?<label>[^:]{1,120}?)\s*:\s*(?<value>\S.*?)\s*$", RegexOptions.Compiled);
    /// <summary>
    /// Matches phrases such as "12 wins, 3 ties, 7 losses", with at most 24 characters between the
    /// parts. The counts must appear in that order and have up to five digits each.
    /// </summary>
    private static readonly Regex CountsPhrase = new(@"\b(?<w>\d{1,5})\s*wins?\b.{0,24}?\b(?<t>\d{1,5})\s*ties?\b.{0,24}?\b(?<l>\d{1,5})\s*losses?\b", RegexOptions.IgnoreCase | RegexOptions.Compiled);
    /// <summary>
    /// Only brace pairs with no brace inside them are matched, so just the innermost flat objects
    /// are ever handed to the JSON parser.
    /// </summary>
    private static readonly Regex JsonObject = new(@"\{[^{}]+\}", RegexOptions.Compiled);
    /// <summary>
    /// A first cell made only of digits and spaces marks a table as a data table rather than a
    /// two-column label/value table.
    /// </summary>
    private static readonly Regex NumericCell = new(@"^\s*\d[\d\s]*$", RegexOptions.Compiled);

    /// <summary>
    /// The keys are normalized when compared, so underscore and space forms of the same alias are
    /// equivalent. Because of the suffix rule in MatchesAlias, "expiration" also catches any key
    /// ending in " expiration".
    /// </summary>
    private static readonly string[] CooldownExpirationAliases =
    {
        "competitive cooldown expiration",
        "cooldown expiration",
        "cooldown_expiration_time",
        "cooldown_expiration",
        "expiration_time",
        "expiration"
    };

    private static readonly string[] CooldownLevelAliases =
    {
        "competitive cooldown level",
        "cooldown level",
        "cooldown_level",
        "cooldown_penalty_level"
    };

    private static readonly string[] AcknowledgedAliases = { "acknowledged" };
    private static readonly string[] WinsAliases = { "wins" };
    private static readonly string[] TiesAliases = { "ties" };
    private static readonly string[] LossesAliases = { "losses" };
    private static readonly string[] SkillGroupAliases = { "skill group", "skill_group", "rank" };
    /// <summary>
    /// Keys with these names set PremierRating only inside the premier scope. In the unscoped
    /// fallback none of them is checked.
    /// </summary>
    private static readonly string[] PremierRatingAliases = { "rating", "cs rating", "premier rating", "mm rating", "csr", "rating value" };
    private static readonly string[] LastMatchAliases = { "last match", "last_match", "last_match_time" };
    private static readonly string[] RegionAliases = { "region", "preferred_region" };
    private static readonly string[] ModeWords = { "premier", "wingman" };

    /// <summary>
    /// Blank or null input returns an empty object without running any pass. The pass order matters
    /// because ApplyNormalized assigns unconditionally: a later match with an unparsable value
    /// writes null over an earlier good value.
    /// </summary>
    public static MatchmakingData Parse(string html)
    {
        var data = new MatchmakingData();
        if (string.IsNullOrWhiteSpace(html))
        {
            return data;
        }

        var parsed = new ParseState(data);
        ParseJson(html, parsed);
        ParseTables(html, parsed);
        ParseTextLines(html, parsed);

        // ParseDateTime already returns UTC-kind values, which ToUtc passes through unchanged.
        // These steps only convert values whose Kind is Local or Unspecified.
        if (data.CooldownExpirationUtc.HasValue)
        {
            data.CooldownExpirationUtc = ToUtc(data.CooldownExpirationUtc.Value);
        }

        if (data.LastMatch.HasValue)
        {
            data.LastMatch = ToUtc(data.LastMatch.Value);
        }

        if (data.PremierLastMatch.HasValue)
        {
            data.PremierLastMatch = ToUtc(data.PremierLastMatch.Value);
        }

        if (data.WingmanLastMatch.HasValue)
        {
            data.WingmanLastMatch = ToUtc(data.WingmanLastMatch.Value);
        }

        if (data.CompetitiveMaps is not null)
        {
            foreach (var map in data.CompetitiveMaps)
            {
                if (map.LastMatchUtc.HasValue)
                {
                    map.LastMatchUtc = ToUtc(map.LastMatchUtc.Value);
                }
            }
        }

        return data;
    }

    /// <summary>
    /// Always returns true. Parse does not fail on bad input; it leaves fields unset instead.
    /// </summary>
    public static bool TryParse(string html, out MatchmakingData data)
    {
        data = Parse(html);
        return true;
    }

    /// <summary>
    /// The JSON pass runs with an empty scope, so a mode can come only from the property name, for
    /// example "premier_wins". Brace text that is not valid JSON throws JsonException, which is
    /// swallowed so that later objects are still tried.
    /// </summary>
    private static void ParseJson(string html, ParseState parsed)
    {
        foreach (Match jsonMatch in JsonObject.Matches(html))
        {
            try
            {
                using var document = JsonDocument.Parse(jsonMatch.Value);
                foreach (var property in EnumerateProperties(document.RootElement))
                {
                    // Only scalar properties are kept. A boolean goes through ToString as "True"
                    // or "False", which ParseBool lowercases before comparing.
                    if (property.Value.ValueKind is not JsonValueKind.String
                        and not JsonValueKind.Number
                        and not JsonValueKind.True
                        and not JsonValueKind.False)
                    {
                        continue;
                    }

                    ApplyNormalized(parsed, string.Empty, NormalizeName(property.Name), property.Value.ToString());
                }
            }
            catch (JsonException)
            {
            }
        }
    }

    private static IEnumerable<JsonProperty> EnumerateProperties(JsonElement element)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            yield break;
        }

        foreach (var property in element.EnumerateObject())
        {
            yield return property;
        }
    }

    /// <summary>
    /// Headings and tables are merged into one list ordered by their position in the page. A
    /// heading sets the scope for every table after it until the next heading. A heading that names
    /// neither mode resets the scope to empty.
    /// </summary>
    private static void ParseTables(string html, ParseState parsed)
    {
        var inserts = new List<(int Index, string Scope, string? Table)>();
        foreach (Match match in HeadingTag.Matches(html))
        {
            inserts.Add((match.Index, ModeWordFrom(match.Groups[1].Value), null));
        }

        foreach (Match match in TableTag.Matches(html))
        {
            inserts.Add((match.Index, string.Empty, match.Groups[1].Value));
        }

        // A heading and a table can never start at the same index, so the sort order is fully
        // determined.
        inserts.Sort((a, b) => a.Index.CompareTo(b.Index));

        var scope = string.Empty;
        foreach (var entry in inserts)
        {
            if (entry.Table is null)
            {
                scope = entry.Scope;
                continue;
            }

            var rows = ParseTableRows(entry.Table);
            if (rows.Count == 0)
            {
                continue;
            }

            // A table where every row has exactly two cells and a non-numeric first cell is read
            // as label/value pairs under the heading scope. For example, a row "Wins | 10" under a
            // "Premier" heading sets PremierWins to 10.
            if (rows.All(r => r.Count == 2 && !NumericCell.IsMatch(r[0])))
            {
                foreach (var row in rows)
                {
                    if (row.Count < 2)
                    {
                        continue;
                    }

                    var label = row[0];
                    if (label.Length == 0)
                    {
                        continue;
                    }

                    ApplyNormalized(parsed, scope, NormalizeName(label), row[1]);
                }

                continue;
            }

            // Otherwise the first row is the header. Each later cell is keyed by its column's
            // header text.
            var headerCells = rows[0];
            // Two header cells that normalize to the same text, blank ones included, keep the
            // first one's column.
            var headerIndex = headerCells
                .Select((text, i) => new { text, i })
                .GroupBy(x => NormalizeName(x.text))
                .ToDictionary(g => g.Key, g => g.First().i);
            var modeColumnIndex = headerIndex.TryGetValue("matchmaking mode", out var modeCol) ? modeCol : -1;

            // A "map" column marks a per-map Competitive table. Such a table is summed by
            // SumCompetitiveRows and never goes through per-cell routing.
            if (headerIndex.ContainsKey("map"))
            {
                SumCompetitiveRows(parsed, rows, headerIndex, modeColumnIndex);
                continue;
            }

            foreach (var values in rows.Skip(1))
            {
                // A row whose mode cell names something other than Premier or Wingman, such as
                // Competitive, is skipped entirely here.
                if (modeColumnIndex >= 0 && modeColumnIndex < values.Count && values[modeColumnIndex].Length > 0)
                {
                    var modeWord = ModeWordFrom(values[modeColumnIndex]);
                    if (modeWord.Length == 0)
                    {
                        continue;
                    }
                }

                // A mode named in the row overrides the heading scope. For example, with headers
                // "Matchmaking Mode | Wins | Losses", the row "Wingman | 4 | 2" sets WingmanWins
                // to 4 and WingmanLosses to 2.
                var rowScope = scope;
                if (modeColumnIndex >= 0 && modeColumnIndex < values.Count)
                {
                    var rowMode = ModeWordFrom(values[modeColumnIndex]);
                    if (rowMode.Length > 0)
                    {
                        rowScope = rowMode;
                    }
                }

                for (var i = 0; i < values.Count; i++)
                {
                    if (values[i].Length == 0)
                    {
                        continue;
                    }

                    // Cells beyond the header's length, and cells under blank headers, have no key
                    // and are dropped.
                    var headerName = NormalizeName(headerCells.Count > i ? headerCells[i] : string.Empty);
                    if (string.IsNullOrEmpty(headerName))
                    {
                        continue;
                    }

                    ApplyNormalized(parsed, rowScope, headerName, values[i]);
                }
            }
        }
    }

    /// <summary>
    /// Both th and td cells are collected with their tags stripped and entities decoded. Rows whose
    /// cells are all empty are left out, so row 0 is the first row that has content.
    /// </summary>
    private static List<List<string>> ParseTableRows(string tableHtml)
    {
        var rows = new List<List<string>>();
        foreach (Match tr in TrTag.Matches(tableHtml))
        {
            var cells = new List<string>();
            foreach (Match cell in CellTag.Matches(tr.Groups[1].Value))
            {
                cells.Add(CleanText(cell.Groups[2].Value));
            }

            if (cells.Any(c => c.Length > 0))
            {
                rows.Add(cells);
            }
        }

        return rows;
    }

    /// <summary>
    /// Wins and losses columns are both required; ties, skill group, map and last match are
    /// optional. Only rows whose mode cell contains "competitive" are counted, so a table without a
    /// mode column adds nothing. It still leaves an empty CompetitiveMaps list behind, because of
    /// the ??= step.
    /// </summary>
    private static void SumCompetitiveRows(ParseState parsed, List<List<string>> rows, Dictionary<string, int> columnIndex, int modeColumnIndex)
    {
        if (!columnIndex.TryGetValue("wins", out var winsCol)
            || !columnIndex.TryGetValue("losses", out var lossesCol))
        {
            return;
        }

        var tiesCol = columnIndex.TryGetValue("ties", out var tc) ? tc : -1;
        var skillGroupCol = columnIndex.TryGetValue("skill group", out var sc) ? sc : -1;
        var mapCol = columnIndex.TryGetValue("map", out var mc) ? mc : -1;
        var lastMatchCol = columnIndex.TryGetValue("last match", out var lm) ? lm : -1;
        var wins = 0;
        var ties = 0;
        var losses = 0;
        int? bestSkillGroup = null;
        var foundCompetitive = false;

        // Entries are appended and never cleared, so several map tables on one page add to the
        // same list.
        parsed.Data.CompetitiveMaps ??= new List<CompetitiveMapEntry>();

        foreach (var row in rows.Skip(1))
        {
            if (modeColumnIndex >= 0
                && modeColumnIndex < row.Count
                && row[modeColumnIndex].Contains("competitive", StringComparison.OrdinalIgnoreCase))
            {
                foundCompetitive = true;
                // Missing or non-numeric cells count as zero in the totals. For example, rows with
                // wins 3 and 5 give CompetitiveWins 8.
                wins += ParseCellInt(row, winsCol) ?? 0;
                ties += ParseCellInt(row, tiesCol) ?? 0;
                losses += ParseCellInt(row, lossesCol) ?? 0;

                if (skillGroupCol >= 0)
                {
                    var sg = ParseCellInt(row, skillGroupCol);
                    // The highest positive skill group across the rows wins. A row with 0 or no
                    // number does not replace an earlier value.
                    if (sg is > 0)
                    {
                        bestSkillGroup = bestSkillGroup is null || sg.Value > bestSkillGroup.Value
                            ? sg
                            : bestSkillGroup;
                    }
                }

                if (mapCol >= 0)
                {
                    // A row counts toward the totals even with an empty map cell, but it gets a
                    // per-map entry only when it names a map.
                    var map = mapCol < row.Count ? row[mapCol] : string.Empty;
                    if (map.Length > 0)
                    {
                        var skillGroupId = skillGroupCol >= 0 && skillGroupCol < row.Count
                            ? ParseCellInt(row, skillGroupCol)
                            : null;
                        var lastMatchUtc = lastMatchCol >= 0 && lastMatchCol < row.Count
                            ? ParseDateTime(row[lastMatchCol])
                            : null;

                        parsed.Data.CompetitiveMaps.Add(new CompetitiveMapEntry
                        {
                            Map = map,
                            SkillGroup = skillGroupId is > 0 ? skillGroupId.Value.ToString(CultureInfo.InvariantCulture) : null,
                            Wins = ParseCellInt(row, winsCol),
                            Ties = ParseCellInt(row, tiesCol),
                            Losses = ParseCellInt(row, lossesCol),
                            LastMatchUtc = lastMatchUtc
                        });
                    }
                }
            }
        }

        // The totals are written only when at least one competitive row was seen, so earlier
        // values survive a table with no such rows.
        if (!foundCompetitive)
        {
            return;
        }

        parsed.Data.CompetitiveWins = wins;
        parsed.Data.CompetitiveTies = ties;
        parsed.Data.CompetitiveLosses = losses;
        if (bestSkillGroup is { } best)
        {
            parsed.Data.SkillGroup = best.ToString(CultureInfo.InvariantCulture);
        }
    }

    private static int? ParseCellInt(List<string> row, int col)
    {
        return col >= 0 && col < row.Count ? ParseInt(row[col]) : null;
    }

    private static void ParseTextLines(string html, ParseState parsed)
    {
        // Scripts and styles are removed before the tags are replaced. Entities are decoded after
        // the tags are stripped, and carriage returns are turned into newlines before the split.
        var normalized = ScriptStyle.Replace(html, string.Empty);
        var text = WebUtility.HtmlDecode(AnyTag.Replace(BlockToNewline.Replace(normalized, "\n"), string.Empty))
            .Replace("\r", "\n");

        var lines = text.Split('\n');
        var currentScope = string.Empty;

        foreach (var raw in lines)
        {
            var line = raw.Trim();
            if (line.Length == 0)
            {
                continue;
            }

            // Scope carries from line to line. A line naming a mode sets it, and lines with a
            // colon or a counts phrase keep it. Any other non-empty line, such as a plain heading,
            // clears it.
            var localScope = ModeWordFrom(line);
            if (localScope.Length > 0)
            {
                currentScope = localScope;
            }
            else if (!line.Contains(':') && !CountsPhrase.IsMatch(line))
            {
                currentScope = string.Empty;
            }

            // A counts phrase sets all three numbers at once, and the line is not also read as a
            // key/value pair.
            var phrase = CountsPhrase.Match(line);
            if (phrase.Success)
            {
                var winsFromRow = ParseInt(phrase.Groups["w"].Value) ?? 0;
                var tiesFromRow = ParseInt(phrase.Groups["t"].Value) ?? 0;
                var lossesFromRow = ParseInt(phrase.Groups["l"].Value) ?? 0;
                var countsScope = localScope.Length > 0 ? localScope : currentScope;
                SetCounts(parsed, countsScope, winsFromRow, tiesFromRow, lossesFromRow);
                continue;
            }

            var match = KeyValueLine.Match(line);
            if (!match.Success)
            {
                continue;
            }

            // The key is normalized before routing, so "Last-Match:" and "last_match:" both reach
            // the LastMatchAliases check.
            var key = match.Groups["label"].Value.Trim();
            var value = match.Groups["value"].Value.Trim();
            if (key.Length == 0 || value.Length == 0)
            {
                continue;
            }

            var scope = localScope.Length > 0 ? localScope : currentScope;
            ApplyNormalized(parsed, scope, NormalizeName(key), value);
        }
    }

    /// <summary>
    /// The cooldown and acknowledged keys are checked first, so they apply in every scope. The
    /// remaining keys are tried against the scope's own fields, then against the unscoped fallback.
    /// A key that matches nothing is ignored.
    /// </summary>
    private static void ApplyNormalized(ParseState parsed, string scope, string normalizedKey, string rawValue)
    {
        var key = normalizedKey;
        var value = CleanText(rawValue);
        if (value.Length == 0)
        {
            return;
        }

        // HtmlDecode leaves "&nbsp" without a semicolon as-is, so it is filtered out here
        // explicitly.
        if (string.Equals(value, "&nbsp", StringComparison.OrdinalIgnoreCase))
        {
            return;
        }

        // A mode word inside the key overrides the passed scope and is removed. For example,
        // "premier wins" becomes scope "premier" with key "wins", and "wingman: region" becomes
        // "region".
        var keyModeWord = ModeWordFrom(key);
        if (keyModeWord.Length > 0)
        {
            var strippedKey = keyModeWord == "premier"
                ? key.Replace("premier", string.Empty, StringComparison.Ordinal)
                : key.Replace("wingman", string.Empty, StringComparison.Ordinal);
            scope = keyModeWord;
            key = strippedKey.StartsWith(":", StringComparison.Ordinal)
                ? strippedKey[1..].Trim()
                : strippedKey.Trim();
            key = key.TrimStart(' ', ':').Trim();
        }

        if (MatchesAlias(key, CooldownExpirationAliases))
        {
            parsed.Data.CooldownExpirationUtc = ParseDateTime(value);
            return;
        }

        if (MatchesAlias(key, CooldownLevelAliases))
        {
            parsed.Data.CooldownLevel = ParseInt(value);
            return;
        }

        if (MatchesAlias(key, AcknowledgedAliases))
        {
            parsed.Data.Acknowledged = ParseBool(value);
            return;
        }

        if (scope == "premier")
        {
            if (MatchesAlias(key, WinsAliases))
            {
                parsed.Data.PremierWins = ParseInt(value);
                return;
            }

            if (MatchesAlias(key, TiesAliases))
            {
                parsed.Data.PremierTies = ParseInt(value);
                return;
            }

            if (MatchesAlias(key, LossesAliases))
            {
                parsed.Data.PremierLosses = ParseInt(value);
                return;
            }

            if (MatchesAlias(key, PremierRatingAliases))
            {
                parsed.Data.PremierRating = ParsePremierRating(value);
                return;
            }

            if (MatchesAlias(key, SkillGroupAliases))
            {
                parsed.Data.PremierRating = ParsePremierRating(value);
                return;
            }

            if (MatchesAlias(key, LastMatchAliases))
            {
                parsed.Data.PremierLastMatch = ParseDateTime(value);
                return;
            }

            if (MatchesAlias(key, RegionAliases))
            {
                parsed.Data.PremierRegion = value;
                return;
            }
        }
        else if (scope == "wingman")
        {
            if (MatchesAlias(key, WinsAliases))
            {
                parsed.Data.WingmanWins = ParseInt(value);
                return;
            }

            if (MatchesAlias(key, TiesAliases))
            {
                parsed.Data.WingmanTies = ParseInt(value);
                return;
            }

            if (MatchesAlias(key, LossesAliases))
            {
                parsed.Data.WingmanLosses = ParseInt(value);
                return;
            }

            if (MatchesAlias(key, SkillGroupAliases))
            {
                parsed.Data.WingmanSkillGroup = value;
                return;
            }

            if (MatchesAlias(key, LastMatchAliases))
            {
                parsed.Data.WingmanLastMatch = ParseDateTime(value);
                return;
            }

            if (MatchesAlias(key, RegionAliases))
            {
                parsed.Data.WingmanRegion = value;
                return;
            }
        }

        // With no usable scope, wins, ties and losses go to the Premier fields, while skill group,
        // last match and region go to the general fields.
        if (MatchesAlias(key, WinsAliases))
        {
            parsed.Data.PremierWins = ParseInt(value);
            return;
        }

        if (MatchesAlias(key, TiesAliases))
        {
            parsed.Data.PremierTies = ParseInt(value);
            return;
        }

        if (MatchesAlias(key, LossesAliases))
        {
            parsed.Data.PremierLosses = ParseInt(value);
            return;
        }

        if (MatchesAlias(key, SkillGroupAliases))
        {
            parsed.Data.SkillGroup = value;
            return;
        }

        if (MatchesAlias(key, LastMatchAliases))
        {
            parsed.Data.LastMatch = ParseDateTime(value);
            return;
        }

        if (MatchesAlias(key, RegionAliases))
        {
            parsed.Data.Region = value;
            return;
        }
    }

    /// <summary>
    /// Holds the single MatchmakingData instance that all three passes and their helpers write
    /// into.
    /// </summary>
    private sealed class ParseState
    {
        public ParseState(MatchmakingData data)
        {
            Data = data;
        }

        public MatchmakingData Data { get; }
    }

    /// <summary>
    /// Wingman scope fills the Wingman fields, and a scope containing "competitive" fills the
    /// Competitive fields. Every other scope, the empty one included, fills the Premier fields.
    /// </summary>
    private static void SetCounts(ParseState parsed, string scope, int wins, int ties, int losses)
    {
        if (scope == "wingman")
        {
            parsed.Data.WingmanWins = wins;
            parsed.Data.WingmanTies = ties;
            parsed.Data.WingmanLosses = losses;
            return;
        }

        if (scope.Contains("competitive", StringComparison.OrdinalIgnoreCase))
        {
            parsed.Data.CompetitiveWins = wins;
            parsed.Data.CompetitiveTies = ties;
            parsed.Data.CompetitiveLosses = losses;
            return;
        }

        parsed.Data.PremierWins = wins;
        parsed.Data.PremierTies = ties;
        parsed.Data.PremierLosses = losses;
    }

    /// <summary>
    /// A key matches when it equals a normalized alias, or ends with a space followed by that
    /// alias. So "total wins" matches "wins", while "winstreak" does not.
    /// </summary>
    private static bool MatchesAlias(string normalizedKey, string[] aliases)
    {
        return aliases.Any(a => normalizedKey == NormalizeName(a) || normalizedKey.EndsWith(" " + NormalizeName(a), StringComparison.Ordinal));
    }

    /// <summary>
    /// This is a case-insensitive substring check. Premier is tested first, so text that names both
    /// modes counts as Premier.
    /// </summary>
    private static string ModeWordFrom(string text)
    {
        var normalized = text.ToLowerInvariant();
        if (normalized.Contains("premier"))
        {
            return "premier";
        }

        if (normalized.Contains("wingman"))
        {
            return "wingman";
        }

        return string.Empty;
    }

    /// <summary>
    /// Tags are stripped, the text is lowercased, dashes and underscores become spaces, and runs of
    /// whitespace collapse. For example, " Cooldown_Expiration-Time " becomes "cooldown expiration
    /// time".
    /// </summary>
    private static string NormalizeName(string text)
    {
        var c = CleanText(text).ToLowerInvariant().Replace('-', ' ').Replace('_', ' ');
        c = Regex.Replace(c, @"\s+", " ");
        return c.Trim();
    }

    private static string CleanText(string text)
    {
        return WebUtility.HtmlDecode(AnyTag.Replace(text ?? string.Empty, string.Empty)).Trim();
    }

    /// <summary>
    /// Every non-digit is dropped before parsing, so "1,234" gives 1234, "-5" gives 5 and "12.5"
    /// gives 125. Digit runs too large for an int fail TryParse and return the default value.
    /// </summary>
    private static int? ParseInt(string value, int? defaultValue = null)
    {
        var digits = Regex.Replace(value, @"[^\d]", string.Empty);
        if (digits.Length == 0)
        {
            return defaultValue;
        }

        if (int.TryParse(digits, NumberStyles.None, CultureInfo.InvariantCulture, out var n))
        {
            return n;
        }

        return defaultValue;
    }

    /// <summary>
    /// The number is kept only when PremierConsistency.IsPlausibleRating accepts it; otherwise the
    /// result is null.
    /// </summary>
    private static int? ParsePremierRating(string value)
    {
        var parsed = ParseInt(value);
        return PremierConsistency.IsPlausibleRating(parsed) ? parsed : null;
    }

    /// <summary>
    /// Only "1", "true", "yes" and "y" give true, in any letter case. Every other value gives
    /// false.
    /// </summary>
    private static bool ParseBool(string value)
    {
        var v = value.ToLowerInvariant().Trim();
        return v is "1" or "true" or "yes" or "y";
    }

    public static DateTime? ParseDateTime(string value)
    {
        if (string.IsNullOrWhiteSpace(value))
        {
            return null;
        }

        var cleaned = value.Trim();
        // The exact formats are tried in order before the culture-invariant general parse. Both
        // paths assume UTC when no offset is given and return a UTC-kind value. Text that fits
        // neither gives null.
        var formats = new[]
        {
            "yyyy-MM-dd HH:mm:ss 'GMT'",
            "yyyy-MM-dd HH:mm:ss 'UTC'",
            "yyyy-MM-dd HH:mm:ss'Z'",
            "yyyy-MM-dd HH:mm:ss",
            "yyyy-MM-ddTHH:mm:ss'Z'",
            "yyyy-MM-ddTHH:mm:ss"
        };

        foreach (var format in formats)
        {
            if (DateTime.TryParseExact(
                cleaned,
                format,
                CultureInfo.InvariantCulture,
                DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
                out var parsedExact))
            {
                return parsedExact;
            }
        }

        if (DateTime.TryParse(
            cleaned,
            CultureInfo.InvariantCulture,
            DateTimeStyles.AssumeUniversal | DateTimeStyles.AdjustToUniversal,
            out var parsed))
        {
            return parsed;
        }

        return null;
    }

    /// <summary>
    /// Unspecified values are treated as local time by ToUniversalTime and shifted by the machine's
    /// offset.
    /// </summary>
    private static DateTime ToUtc(DateTime value)
    {
        return value.Kind == DateTimeKind.Utc ? value : value.ToUniversalTime();
    }
}
