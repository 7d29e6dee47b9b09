/*
 * Holds observable state for an account card's stats display and Steam session flags; the
 * CommunityToolkit source generator turns each underscored field into a public property that
 * raises change notifications for bindings.
 */
using System.Windows;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Data.Models;
using Brushes = System.Windows.Media.Brushes;
using Color = System.Windows.Media.Color;
using ColorConverter = System.Windows.Media.ColorConverter;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    [ObservableProperty] private bool  _isStatsLoading;
    [ObservableProperty] private bool  _hasStats;
    [ObservableProperty] private bool  _hasStatsNote;
    /// <summary>
    /// Starts as MutedBrush, which must be static because a field initializer cannot read instance
    /// members.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _premierEloBrush = MutedBrush;
    [ObservableProperty] private bool _hasTierChip;

    /// <summary>
    /// Nullable, so "no count" stays distinct from a count of zero.
    /// </summary>
    [ObservableProperty] private int? _recentKdMatches;
    [ObservableProperty] private bool   _hasRecentMatches;
    [ObservableProperty] private bool _isSteamConnected;
    [ObservableProperty] private bool _isSteamAuthRequired;
    [ObservableProperty] private bool _steamHasSession;
}
