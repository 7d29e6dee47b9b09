/*
 * Holds the card's Steam profile, ban, match-record and dashboard wingman display state as
 * bindable fields. Each [ObservableProperty] field becomes a generated public property (for
 * example _steamPrimeText becomes SteamPrimeText) that raises change notification when set, so
 * bound views refresh without extra code here. Text fields start as "—" or an empty string until
 * something assigns them.
 */
using System.Diagnostics.CodeAnalysis;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>
    /// The generated properties only compile while the class stays partial and keeps its
    /// ObservableObject base.
    /// </summary>
    [ObservableProperty]
    private bool _steamLevelVisible;

    [ObservableProperty]
    private string _steamFriendCodeText = "";

    [ObservableProperty]
    private bool _hasSteamFriendCode;

    [ObservableProperty]
    private string _steamGamesText = "—";

    [ObservableProperty]
    private string _steamGamesDetailText = "";

    [ObservableProperty]
    private string _steamPrimeText = "—";

    [ObservableProperty]
    private bool _steamPrimeActive;

    [ObservableProperty]
    private string _steamPrimeShortText = "";

    [ObservableProperty]
    private bool _steamPrimeVisible;

    [ObservableProperty]
    private string _steamVacStateText = "—";

    /// <summary>
    /// MutedBrush is used in a field initializer, so it must be static; state text shows in that
    /// brush until a brush is assigned.
    /// </summary>
    [ObservableProperty]
    private SolidColorBrush _steamVacStateBrush = MutedBrush;

    [ObservableProperty]
    private string _steamTradeStateText = "—";

    [ObservableProperty]
    private SolidColorBrush _steamTradeStateBrush = MutedBrush;

    [ObservableProperty]
    private string _steamCommunityStateText = "—";

    [ObservableProperty]
    private string _steamCompetitiveWinsText = "—";

    [ObservableProperty]
    private string _steamCompetitiveTiesText = "—";

    [ObservableProperty]
    private string _steamCompetitiveLossesText = "—";

    [ObservableProperty]
    private bool _steamCompMapDetailVisible;

    [ObservableProperty]
    private string _steamCompMapDetailText = "";

    [ObservableProperty]
    private string _steamWingmanWinsText = "—";

    [ObservableProperty]
    private string _steamWingmanTiesText = "—";

    [ObservableProperty]
    private string _steamWingmanLossesText = "—";

    [ObservableProperty]
    private string _lastBanText = "—";

    [ObservableProperty]
    private bool _dashboardRankVisible;

    /// <summary>
    /// Starts null, so the dashboard has no wingman icon until one is assigned.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _dashboardWingmanIcon;

    [ObservableProperty]
    private bool _dashboardWingmanIconVisible;

    [ObservableProperty]
    private bool _dashboardWingmanStatsVisible;

    [ObservableProperty]
    private string _dashboardWingmanWinsText = "—";

    [ObservableProperty]
    private string _dashboardWingmanDrawsText = "—";

    [ObservableProperty]
    private string _dashboardWingmanLossesText = "—";

    [ObservableProperty]
    private string _dashboardWingmanWinRateText = "";
}
