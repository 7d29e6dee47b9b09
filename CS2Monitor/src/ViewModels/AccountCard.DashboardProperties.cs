using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    // ── Dashboard per-card field (Verbose mode) ──────────────────────────────

    /// <summary>
    /// Wingman win-rate value (0–100) for the Dashboard Verbose bar.
    /// </summary>
    [ObservableProperty]
    private double _dashboardWingmanWinRateValue;
    /// <summary>
    /// Controls the visibility of the Wingman win-rate bar in the Dashboard card.
    /// </summary>
    [ObservableProperty]
    private bool _dashboardWingmanWinRateVisible;
    /// <summary>
    /// Bar color for the Wingman win-rate in the Dashboard card.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _dashboardWingmanWinRateBrush = MutedBrush;
    /// <summary>
    /// Premier rank value string for the Dashboard card.
    /// </summary>
    [ObservableProperty] private string _dashboardPremierValue = string.Empty;
    /// <summary>
    /// Premier color band foreground brush for the Dashboard card.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _dashboardPremierBrush = MutedBrush;
    /// <summary>
    /// Premier color band soft brush for the Dashboard card tint.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _dashboardPremierSoftBrush = MutedSoftBrush;
    /// <summary>
    /// Premier color band GradientBrush for the Dashboard card pill badge.
    /// </summary>
    [ObservableProperty] private LinearGradientBrush? _dashboardPremierGradientBrush;
    /// <summary>Visibility for the Competitive row in the Dashboard card.</summary>
    [ObservableProperty] private bool _dashboardCompVisible;
    /// <summary>Gamemode icon source for the Competitive row in the Dashboard card.</summary>
    [ObservableProperty] private ImageSource? _dashboardCompIcon;
    /// <summary>Visibility for the Competitive gamemode icon slot in the Dashboard card.</summary>
    [ObservableProperty] private bool _dashboardCompIconVisible;
    /// <summary>Visibility for the stats container (wins, draws, losses) for Competitive in the Dashboard card.</summary>
    [ObservableProperty] private bool _dashboardCompStatsVisible;
    /// <summary>Competitive win count text in the Dashboard card.</summary>
    [ObservableProperty] private string _dashboardCompWinsText = "—";
    /// <summary>Competitive draw count text in the Dashboard card.</summary>
    [ObservableProperty] private string _dashboardCompDrawsText = "—";
    /// <summary>Competitive loss count text in the Dashboard card.</summary>
    [ObservableProperty] private string _dashboardCompLossesText = "—";
    /// <summary>Shown value for the Competitive win-rate bar in the Dashboard card.</summary>
    [ObservableProperty] private string _dashboardCompWinRateText = string.Empty;
    /// <summary>Win-rate value (0–100) for the Competitive win-rate bar in the Dashboard card.</summary>
    [ObservableProperty] private double _dashboardCompWinRateValue;
    /// <summary>
    /// Controls the visibility of the Competitive win-rate bar in the Dashboard card.
    /// </summary>
    [ObservableProperty] private bool _dashboardCompWinRateVisible;
    /// <summary>
    /// Bar color for the Competitive win-rate in the Dashboard card.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _dashboardCompWinRateBrush = MutedBrush;

    /// <summary>Gamemode icon source for the Premier row in the Dashboard card.</summary>
    [ObservableProperty] private ImageSource? _dashboardPremierIcon;
    /// <summary>Visibility for the Premier gamemode icon slot in the Dashboard card.</summary>
    [ObservableProperty] private bool _dashboardPremierIconVisible;
    /// <summary>Visibility for the Premier ranked-style background slot.</summary>
    [ObservableProperty] private bool _dashboardPremierRankedVisible;
    /// <summary>Visibility for the Premier unranked background slot.</summary>
    [ObservableProperty] private bool _dashboardPremierUnrankedVisible;
    /// <summary>Visibility for the stats container (wins, draws, losses) for Premier in the Dashboard card.</summary>
    [ObservableProperty] private bool _dashboardPremierStatsVisible;
    /// <summary>Premier win count text in the Dashboard card.</summary>
    [ObservableProperty] private string _dashboardPremierWinsText = "—";
    /// <summary>Premier draw count text in the Dashboard card.</summary>
    [ObservableProperty] private string _dashboardPremierDrawsText = "—";
    /// <summary>Premier loss count text in the Dashboard card.</summary>
    [ObservableProperty] private string _dashboardPremierLossesText = "—";
    /// <summary>Shown value for the Premier win-rate bar in the Dashboard card.</summary>
    [ObservableProperty] private string _dashboardPremierWinRateText = string.Empty;
    /// <summary>Win-rate value (0–100) for the Premier win-rate bar in the Dashboard card.</summary>
    [ObservableProperty] private double _dashboardPremierWinRateValue;
    /// <summary>
    /// Controls the visibility of the Premier win-rate bar in the Dashboard card.
    /// </summary>
    [ObservableProperty] private bool _dashboardPremierWinRateVisible;
    /// <summary>
    /// Bar color for the Premier win-rate in the Dashboard card.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _dashboardPremierWinRateBrush = MutedBrush;

    /// <summary>Controls visibility of the Steam VAC History tab.</summary>
    [ObservableProperty]
    private bool _steamVacTabActive = true;

    /// <summary>Controls visibility of the Steam Game Stats tab.</summary>
    [ObservableProperty]
    private bool _steamGameTabActive;

    /// <summary>Mirrors the active Steam tab string.</summary>
    [ObservableProperty]
    private string _activeSteamTab = "VAC";
}
