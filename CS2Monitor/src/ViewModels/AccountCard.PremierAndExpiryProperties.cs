/*
 * Holds bindable display state for an account card: Wingman text, Premier visibility and brushes,
 * expiry flags and Steam profile loading flags. The toolkit's source generator turns each
 * underscored field into a public property that raises change notifications when it is set through
 * that property.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Windows.Media;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>
    /// Shows a dash until a level is assigned.
    /// </summary>
    [ObservableProperty] private string _steamWingmanLevelText = "—";
    [ObservableProperty] private bool _steamPremierRatingVisible;
    [ObservableProperty] private bool _steamPremierUnrankedVisible;
    [ObservableProperty] private bool _steamPremierColumnVisible;
    [ObservableProperty] private SolidColorBrush _steamPremierTierBrush = MutedBrush;
    /// <summary>
    /// Nullable, so there is no gradient until one is assigned.
    /// </summary>
    [ObservableProperty] private LinearGradientBrush? _steamPremierGradientBrush;
    [ObservableProperty] private bool _steamCompExpired;
    [ObservableProperty] private bool _steamWingmanExpired;
    [ObservableProperty] private bool _steamPremierExpired;
    [ObservableProperty] private bool _dashboardCompExpired;
    [ObservableProperty] private bool _dashboardWingmanExpired;
    [ObservableProperty] private bool _dashboardPremierExpired;
    [ObservableProperty] private bool _steamProfileLoading;
    [ObservableProperty] private bool _steamProfileUnavailable;
}
