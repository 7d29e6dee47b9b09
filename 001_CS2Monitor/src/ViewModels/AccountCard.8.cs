using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Core.MatchHistory;
using CS2Monitor.Data;
using CS2Monitor.Data.Database;
using CS2Monitor.Data.Models;
using CS2Monitor.Integrations.GameState;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;
using CS2Monitor.App.Localization;
using CS2Monitor.App.Resources;
using CS2Monitor.App.Services;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>
    /// Starts as the no-cooldown text, so a card without cooldown data shows that state and never
    /// an empty field.
    /// </summary>
    [ObservableProperty] private string _cooldownEndText = LocalizationService.Current["Common.NoCooldown"];
    [ObservableProperty] private string _statusGlyph = AppIcons.Idle;
    [ObservableProperty] private bool  _isStatsLoading;
    [ObservableProperty] private bool  _hasStats;
    [ObservableProperty] private bool  _hasStatsNote;
    [ObservableProperty] private string _statsNote = LocalizationService.Current["Common.NotLoaded"];
    /// <summary>
    /// Computed once, when the field is set up at construction, so a later change of stats source
    /// does not relabel an existing card unless the property is set again.
    /// </summary>
    [ObservableProperty] private string _statsSourceLabel = GetStatsSourceLabel();
    [ObservableProperty] private string _premierEloText = "—";
    /// <summary>
    /// The neutral grey shown before any rating is known; it pairs with the dash placeholder in the
    /// rating text.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _premierEloBrush = new(Color.FromRgb(0xB0, 0xBA, 0xCD));
    [ObservableProperty] private string _premierTierName = "";
    [ObservableProperty] private bool _hasTierChip;
    /// <summary>
    /// Both tier brushes start transparent so no colored chip appears until a tier is known.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _premierTierBrush = new(Colors.Transparent);
    [ObservableProperty] private SolidColorBrush _premierTierSoftBrush = new(Colors.Transparent);
    [ObservableProperty] private string _winRateText = "—";
    [ObservableProperty] private string _matchesText = "—";
    [ObservableProperty] private string _kdText = "—";

    /// <summary>
    /// Generated hook that runs after RecentKdMatches changes, so the markers are rebuilt for each
    /// new count, including a change to null.
    /// </summary>
    partial void OnRecentKdMatchesChanged(int? value)
    {
        RefreshKdMarkers();
    }

    [ObservableProperty] private int? _recentKdMatches;
    [ObservableProperty] private string _reactionText = "";
    [ObservableProperty] private string _leetifyText = "";
    [ObservableProperty] private string _aimText = "";
    [ObservableProperty] private string _positioningText = "";
    [ObservableProperty] private string _utilityText = "";
    [ObservableProperty] private string _clutchText = "";
    [ObservableProperty] private string _openingText = "";
    [ObservableProperty] private bool   _hasRecentMatches;
    [ObservableProperty] private string _dashboardLastMatchText = "";
    [ObservableProperty] private PublicMatchSummary? _latestMatchScoreboard;
    [ObservableProperty] private bool _isSteamConnected;
    [ObservableProperty] private bool _isSteamAuthRequired;
    [ObservableProperty] private string _steamStatusText = "";
    [ObservableProperty] private SolidColorBrush _steamStatusBrush = Brushes.White;
    [ObservableProperty] private SolidColorBrush _steamStatusSoftBrush = Brushes.Transparent;
    [ObservableProperty] private string _steamConnectButtonText = "";
    [ObservableProperty] private bool _steamHasSession;
    /// <summary>
    /// Starts as the no-account text, so before any sign-in the short login label is never blank.
    /// </summary>
    [ObservableProperty] private string _steamLoginShortText = LocalizationService.Current["Auth.Provider.AccountNone"];
}
