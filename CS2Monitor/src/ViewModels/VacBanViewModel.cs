/*
 * Wraps a VacBan record for display. It copies the record's fields into observable properties and
 * keeps the original as Model. Duration, the localized level label, the compact duration text and
 * the date range are all derived from the current StartAt and EndAt.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;

namespace CS2Monitor.ViewModels;

public partial class VacBanViewModel : ObservableObject
{
    [ObservableProperty]
    private long _id;

    [ObservableProperty]
    private long _accountId;

    [ObservableProperty]
    private DateTime _startAt;

    [ObservableProperty]
    private DateTime _endAt;

    [ObservableProperty]
    private string _notes = string.Empty;

    /// <summary>
    /// Assigning the backing fields directly raises no change notifications during construction.
    /// Edits made later through the properties are not written back to Model by this class.
    /// </summary>
    public VacBanViewModel(VacBan ban)
    {
        Model = ban;
        _id = ban.Id;
        _accountId = ban.AccountId;
        _startAt = ban.StartAt;
        _endAt = ban.EndAt;
        _notes = ban.Notes;
    }

    public VacBan Model { get; }

    public TimeSpan Duration => EndAt - StartAt;

    /// <summary>
    /// Durations outside the four levels that BanLevelRules recognizes get the fixed label
    /// "Custom".
    /// </summary>
    public string Level => BanLevelRules.FromDuration(Duration) switch
    {
        BanLevel.Level1 => Loc.Get("L10N_Overlay_Level1"),
        BanLevel.Level2 => Loc.Get("L10N_Overlay_Level2"),
        BanLevel.Level3 => Loc.Get("L10N_Overlay_Level3"),
        BanLevel.Level4 => Loc.Get("L10N_Overlay_Level4"),
        _ => "Custom",
    };

    public string DurationText
    {
        get
        {
            var duration = Duration;
            // Each branch keeps the two largest units. For example, 2 days 5 hours 30 minutes
            // gives "2d 5h", 90 minutes gives "1h 30m", and 45 minutes gives "45m". A negative
            // duration falls through to the minutes branch.
            if (duration.TotalDays >= 1d)
                return $"{(int)duration.TotalDays}d {duration.Hours}h";
            if (duration.TotalHours >= 1d)
                return $"{(int)duration.TotalHours}h {duration.Minutes}m";
            return $"{(int)duration.TotalMinutes}m";
        }
    }

    public string DateRange => $"{StartAt:yyyy-MM-dd HH:mm} → {EndAt:yyyy-MM-dd HH:mm}";
}
