/*
 * Holds the bindable state of an account card's status and ban display as private fields. The
 * CommunityToolkit.Mvvm ObservableProperty attribute generates a public property for each field,
 * and that property raises change notifications when its value changes. The initial values give a
 * safe look (green color, safe status text, success brushes) even though StatusKind starts as
 * Loading, so a card looks safe before any data arrives.
 */
using CS2Monitor.Services;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    [ObservableProperty]
    private string _steamId = string.Empty;

    [ObservableProperty]
    private string _profileUrl = string.Empty;

    [ObservableProperty]
    private System.Windows.Media.ImageSource? _avatar;

    /// <summary>
    /// The hex color string is kept apart from the brush properties below, and nothing here keeps
    /// the two in step.
    /// </summary>
    [ObservableProperty]
    private string _statusColor = "#63C38B";

    [ObservableProperty]
    private bool _isBanActive;

    [ObservableProperty]
    private bool _hasActiveVacBan;

    /// <summary>
    /// The localized text is looked up once, when the card is constructed, and stays fixed until
    /// this property is set again.
    /// </summary>
    [ObservableProperty]
    private string _banBannerTitle = Localization.Loc.Get("L10N_Detail_VacBanActive");

    [ObservableProperty]
    private string _statusText = Localization.Loc.Get("L10N_Dash_Safe");

    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _statusBrush = SuccessBrush;

    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _statusSoftBrush = SuccessSoftBrush;

    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _statusBorderBrush = SuccessBorderBrush;

    [ObservableProperty]
    private string _levelLabel = "";

    [ObservableProperty]
    private string _endDateText = "";

    [ObservableProperty]
    private string _totalDurationText = "";

    [ObservableProperty]
    private string _safeUpdatedText = Localization.Loc.Get("L10N_Card_LastUpdate");

    [ObservableProperty]
    private string _initial = "?";

    [ObservableProperty]
    private bool _showNextLevel;

    [ObservableProperty]
    private string _nextLevelLabel = "";

    [ObservableProperty]
    private string _nextLevelDurationText = "";

    /// <summary>
    /// This is a plain double, and no range is enforced on it here.
    /// </summary>
    [ObservableProperty]
    private double _progress;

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

    /// <summary>
    /// The timeline starts out muted instead of sharing the status brushes.
    /// </summary>
    [ObservableProperty]
    private System.Windows.Media.SolidColorBrush _timelineBrush = MutedBrush;

    [ObservableProperty]
    private bool _hasCooldownInfo;

    [ObservableProperty]
    private bool _isCooldownActive;

    [ObservableProperty]
    private bool _showCooldownPanel;

    [ObservableProperty]
    private string _cooldownTitleText = "";
}
