using System.Net.Http;
using System.Windows;
using System.Windows.Media.Effects;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using WpfMouseEventArgs = System.Windows.Input.MouseEventArgs;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>Состояние связи аккаунта со Steam.</summary>
    public enum SteamLinkStatus
    {
        /// <summary>
        /// These numeric values are set explicitly, so reordering the members leaves any stored or
        /// compared numbers unchanged.
        /// </summary>
        Offline = 0,
        Connected = 1,
        LoginExpired = 2,
        ReconnectRequired = 3,
    }
}

/// <summary>Одна запись в хронологии бана.</summary>
public sealed class BanHistoryEntry
{
    /// <summary>
    /// Range and Level default to empty rather than null, so bindings never receive null.
    /// </summary>
    public string Range { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    /// <summary>Когда это наказание началось.</summary>
    public DateTime StartAt { get; set; }
    /// <summary>Когда это наказание закончилось.</summary>
    public DateTime EndAt { get; set; }
    /// <summary>Длительность наказания = EndAt − StartAt, человекочитаемо («3ч 5м», «1д 2ч»);
    /// «—», если StartAt не задан или EndAt не позже StartAt.</summary>
    public string DurationText
        => StartAt != default && EndAt > StartAt ? AccountCard.FormatDuration(EndAt - StartAt) : "—";
    /// <summary>Сколько прошло с начала бана («3ч назад», «2д назад»). «—», если StartAt не задан.</summary>
    public string AgeText
    {
        get
        {
            // An unset StartAt is default(DateTime), so it shows "—" instead of an age measured
            // from year 1.
            if (StartAt == default) return "—";
            var span = DateTime.UtcNow - StartAt;
            // A StartAt later than now, such as from clock skew, counts as zero and reads as "just
            // now" rather than a negative age.
            if (span < TimeSpan.Zero) span = TimeSpan.Zero;
            if (span.TotalMinutes < 1) return Loc.Get("L10N_Card_JustNow");
            if (span.TotalHours < 1) return Loc.Format("L10N_Card_MinutesAgo", (int)span.TotalMinutes);
            if (span.TotalDays < 1) return Loc.Format("L10N_Card_HoursAgo", (int)span.TotalHours);
            // Under 30 days the age is given in whole days truncated, so 47 hours reads as 1 day;
            // from 30 days on a local date is shown instead.
            if (span.TotalDays < 30) return Loc.Format("L10N_Card_DaysAgo", (int)span.TotalDays);
            // StartAt is treated as UTC here, since the age above is measured against
            // DateTime.UtcNow.
            return StartAt.ToLocalTime().ToString("dd MMM yyyy");
        }
    }
    /// <summary>Заметки/описание.</summary>
    public string Notes { get; set; } = string.Empty;
    /// <summary>Заметки для колонки «ОПИСАНИЕ»; «—», если заметок нет.</summary>
    public string NotesText => !string.IsNullOrWhiteSpace(Notes) ? Notes : "—";
}
