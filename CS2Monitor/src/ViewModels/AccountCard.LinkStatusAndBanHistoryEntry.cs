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
    /// <summary>State of the account's link with Steam.</summary>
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

/// <summary>One entry in the ban timeline.</summary>
public sealed class BanHistoryEntry
{
    /// <summary>
    /// Range and Level default to empty rather than null, so bindings never receive null.
    /// </summary>
    public string Range { get; set; } = string.Empty;
    public string Level { get; set; } = string.Empty;
    /// <summary>When this penalty started.</summary>
    public DateTime StartAt { get; set; }
    /// <summary>When this penalty ended.</summary>
    public DateTime EndAt { get; set; }
    /// <summary>Penalty duration = EndAt − StartAt, in readable form ("3h 5m", "1d 2h");
    /// "—" if StartAt is not set or EndAt is not later than StartAt.</summary>
    public string DurationText
        => StartAt != default && EndAt > StartAt ? AccountCard.FormatDuration(EndAt - StartAt) : "—";
    /// <summary>How long ago the ban started ("3h ago", "2d ago"). "—" if StartAt is not set.</summary>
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
    /// <summary>Notes/description.</summary>
    public string Notes { get; set; } = string.Empty;
    /// <summary>Notes for the "DESCRIPTION" column; "—" if there are no notes.</summary>
    public string NotesText => !string.IsNullOrWhiteSpace(Notes) ? Notes : "—";
}
