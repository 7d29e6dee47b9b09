/*
 * Wraps one stored account for display. The constructor copies the account's identity fields into
 * bindable properties, and EnsureAvatarAsync loads the avatar image through the shared cache.
 * UpdateBans rebuilds the ban list and derives the status, timer and level texts from the single
 * active ban, measured against the time the caller passes.
 */
using System.Collections.ObjectModel;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;

namespace CS2Monitor.ViewModels;

public partial class AccountViewModel : ObservableObject
{
    private readonly AvatarCache _avatars;

    [ObservableProperty]
    private long _id;

    [ObservableProperty]
    private string _steamId64 = string.Empty;

    [ObservableProperty]
    private string _name = string.Empty;

    [ObservableProperty]
    private string _profileUrl = string.Empty;

    [ObservableProperty]
    private string _avatarUrl;

    [ObservableProperty]
    private BitmapImage _avatar;

    /// <summary>
    /// Matches the status text and color that UpdateBans writes when no ban is active, so a card
    /// looks safe before its bans are first loaded.
    /// </summary>
    [ObservableProperty]
    private string _statusText = Loc.Get("L10N_Dash_Safe");

    [ObservableProperty]
    private string _statusColor = "#63C38B";

    [ObservableProperty]
    private string _banSummary = string.Empty;

    [ObservableProperty]
    private string _timerText = Loc.Get("L10N_Dash_NoActiveBan");

    [ObservableProperty]
    private string _levelText = string.Empty;

    [ObservableProperty]
    private string _nextLevelText = string.Empty;

    [ObservableProperty]
    private BanLevel _currentLevel;

    [ObservableProperty]
    private BanLevel _nextLevel;

    public ObservableCollection<VacBanViewModel> Bans { get; } = new();

    public Account Model { get; }

    /// <summary>
    /// Copies the account's fields into the bindable properties once; Model keeps a reference to
    /// the same account object.
    /// </summary>
    public AccountViewModel(Account account, AvatarCache avatars)
    {
        Model = account;
        _avatars = avatars;
        Id = account.Id;
        SteamId64 = account.SteamId64;
        Name = account.Name;
        ProfileUrl = account.ProfileUrl;
        AvatarUrl = account.AvatarUrl;
    }

    public async Task EnsureAvatarAsync()
    {
        // A blank URL leaves Avatar unchanged and never reaches the cache.
        if (string.IsNullOrWhiteSpace(AvatarUrl))
            return;
        Avatar = await _avatars.GetAsync(AvatarUrl);
    }

    public void UpdateBans(IEnumerable<VacBan> bans, DateTime now)
    {
        // The list is rebuilt from scratch on each call, so bans missing from the new input
        // disappear from the card.
        Bans.Clear();
        VacBan? active = null;
        foreach (var b in bans)
        {
            Bans.Add(new VacBanViewModel(b));
            // Only bans ending strictly after now count. Of those, the one ending latest wins, and
            // a tie keeps the earlier one in input order.
            if (b.EndAt > now)
            {
                if (active == null || b.EndAt > active.EndAt)
                    active = b;
            }
        }

        if (active == null)
        {
            StatusText = Loc.Get("L10N_Dash_Safe");
            StatusColor = "#63C38B";
            BanSummary = Loc.Get("L10N_Card_NoActiveBans");
            TimerText = Loc.Get("L10N_Card_ProfileSaved");
            LevelText = string.Empty;
            NextLevelText = string.Empty;
            CurrentLevel = BanLevel.Unknown;
            NextLevel = BanLevel.Unknown;
            return;
        }

        // Example: a ban ending three days after now gives a remaining time of 3 days and a
        // TimerText of 3d 00h 00m.
        var remaining = active.EndAt - now;
        StatusText = Loc.Get("L10N_Card_Banned");
        StatusColor = "#E36B6B";
        BanSummary = Loc.Format("L10N_Ban_Until", active.EndAt.ToString("yyyy-MM-dd HH:mm"));
        TimerText = FormatRemaining(remaining);

        var currentLevel = BanLevelRules.FromDuration(remaining);
        CurrentLevel = currentLevel;
        LevelText = currentLevel == BanLevel.Unknown
            ? Loc.Get("L10N_Overlay_Custom")
            : Loc.Format("L10N_Card_LevelN", (int)currentLevel);

        // If currentLevel is Level1 and remaining is 3 days, the next threshold is Level2 at 7
        // days, so toNext is 4 days. Level4, or any level without an entry, returns null and
        // reports the maximum.
        var nextThreshold = NextThresholdFor(currentLevel);
        if (nextThreshold == null)
        {
            NextLevel = BanLevel.Level4;
            NextLevelText = Loc.Get("L10N_Card_MaxLevelReached");
            return;
        }

        NextLevel = nextThreshold.Value.Level;
        var toNext = nextThreshold.Value.Duration - remaining;
        // Clamped so that a remaining time already past the threshold renders as the expired text
        // rather than a negative span.
        if (toNext < TimeSpan.Zero) toNext = TimeSpan.Zero;
        NextLevelText = Loc.Format("L10N_Ban_NextLevelIn", (int)nextThreshold.Value.Level, FormatRemaining(toNext));
    }

    private static (BanLevel Level, TimeSpan Duration)? NextThresholdFor(BanLevel current) => current switch
    {
        BanLevel.Unknown => (BanLevel.Level1, TimeSpan.FromHours(24)),
        BanLevel.Level1 => (BanLevel.Level2, TimeSpan.FromDays(7)),
        BanLevel.Level2 => (BanLevel.Level3, TimeSpan.FromDays(31)),
        BanLevel.Level3 => (BanLevel.Level4, TimeSpan.FromDays(181)),
        _ => null
    };

    /// <summary>
    /// Spans of a day or more drop seconds, so 1 day 2 h 5 min 30 s reads 1d 02h 05m and 45 min 7 s
    /// reads 45m 07s. Zero or negative spans give the expired text.
    /// </summary>
    public static string FormatRemaining(TimeSpan ts)
    {
        if (ts <= TimeSpan.Zero)
            return Loc.Get("L10N_Dur_Expired");
        var days = (int)ts.TotalDays;
        var hours = ts.Hours;
        var minutes = ts.Minutes;
        var seconds = ts.Seconds;
        if (days > 0)
            return $"{days}d {hours:D2}h {minutes:D2}m";
        if (hours > 0)
            return $"{hours}h {minutes:D2}m {seconds:D2}s";
        if (minutes > 0)
            return $"{minutes}m {seconds:D2}s";
        return $"{seconds}s";
    }
}
