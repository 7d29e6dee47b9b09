using System.Globalization;
using System.Text.Json.Serialization;

namespace CS2Monitor.Data.Models;

/// <summary>
/// The Competitive rank of one map, kept as a JSON list in Accounts.CompetitiveMapRanks.
/// </summary>
public sealed class CompetitiveMapEntry
{
    /// <summary>Skill group names from lowest (id 1) to highest (id 18).</summary>
    private static readonly string[] SkillGroupLabels =
    [
        "Silver I", "Silver II", "Silver III", "Silver IV", "Silver Elite", "Silver Elite Master",
        "Gold Nova I", "Gold Nova II", "Gold Nova III", "Gold Nova Master",
        "Master Guardian I", "Master Guardian II", "Master Guardian Elite", "Distinguished Master Guardian",
        "Legendary Eagle", "Legendary Eagle Master", "Supreme Master First Class", "The Global Elite"
    ];

    public string Map { get; set; } = string.Empty;
    /// <summary>The skill group as stored: a numeric id, or a rank name in older data.</summary>
    public string? SkillGroup { get; set; }
    public int? Wins { get; set; }
    public int? Ties { get; set; }
    public int? Losses { get; set; }
    public DateTime? LastMatchUtc { get; set; }

    /// <summary>The numeric skill group (1..18) read from either form of SkillGroup; null when neither fits.</summary>
    [JsonIgnore]
    public int? SkillGroupId
    {
        get
        {
            var text = SkillGroup?.Trim();
            if (string.IsNullOrEmpty(text)) return null;
            if (int.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var id)) return id;
            var index = Array.FindIndex(SkillGroupLabels, l => string.Equals(l, text, StringComparison.OrdinalIgnoreCase));
            return index >= 0 ? index + 1 : null;
        }
    }
}
