using CS2Monitor.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public property for each field, such as SteamId from _steamId. Its
    /// setter raises PropertyChanged only when the value differs, so bindings must target the
    /// property, not the field. The class must stay partial for this to work.
    /// </summary>
    [ObservableProperty]
    private string _steamId;

    [ObservableProperty]
    private string _profileUrl;

    /// <summary>
    /// This relative asset path is the fallback until another value is assigned.
    /// </summary>
    [ObservableProperty]
    private string _avatarUrl = "/Assets/img/default_avatar.svg";

    [ObservableProperty]
    private System.Windows.Media.ImageSource _avatar;

    /// <summary>
    /// The level is held as text, with "0" until a value arrives.
    /// </summary>
    [ObservableProperty]
    private string _vacLevel = "0";

    /// <summary>
    /// A new card shows this prompt until a remaining time is set.
    /// </summary>
    [ObservableProperty]
    private string _timeRemaining = "CLICK TO ACTIVATE";

    [ObservableProperty]
    private string _statusColor = "#808080";

    [ObservableProperty]
    private bool _isVaccActive;

    [ObservableProperty]
    private bool _hasActiveVacBan;

    [ObservableProperty]
    private string _banBannerTitle = "";

    /// <summary>
    /// Transparent brushes draw nothing, so the banner and status accents stay invisible until a
    /// real colour is assigned.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _banBannerBrush = System.Windows.Media.Brushes.Transparent;

    [ObservableProperty]
    private string _statusText = "";

    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _statusBrush = System.Windows.Media.Brushes.Gray;

    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _statusSoftBrush = System.Windows.Media.Brushes.Transparent;

    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _statusBorderBrush = System.Windows.Media.Brushes.Transparent;

    [ObservableProperty]
    private string _levelLabel = "";

    [ObservableProperty]
    private string _endDateText = "";

    [ObservableProperty]
    private string _totalDurationText = "";

    [ObservableProperty]
    private string _safeUpdatedText = "";

    [ObservableProperty]
    private string _initial = "";

    [ObservableProperty]
    private bool _showNextLevel;

    [ObservableProperty]
    private string _nextLevelLabel = "";

    [ObservableProperty]
    private string _nextLevelDurationText = "";

    [ObservableProperty]
    private double _progress;

    /// <summary>
    /// Cards start in Loading before any state is known.
    /// </summary>
    [ObservableProperty]
    private AccountStatusKind _statusKind = AccountStatusKind.Loading;

    [ObservableProperty]
    private bool _hasPublicBan;

    [ObservableProperty]
    private bool _hasPublicGameBan;

    [ObservableProperty]
    private string _publicBanText = "";

    [ObservableProperty]
    private bool _progressVisible;

    [ObservableProperty]
    private string _progressText = "";

    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _timelineBrush = System.Windows.Media.Brushes.Transparent;

    [ObservableProperty]
    private bool _hasCooldownInfo;

    [ObservableProperty]
    private bool _isCooldownActive;

    [ObservableProperty]
    private bool _showCooldownPanel;

    [ObservableProperty]
    private string _cooldownTitleText = "";
}
