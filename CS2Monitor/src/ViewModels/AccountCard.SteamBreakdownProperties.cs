/*
 * Holds the Steam-side display state of an account card as observable fields. The MVVM Toolkit
 * source generator turns each [ObservableProperty] field into a public property (for example,
 * _steamCooldownText becomes SteamCooldownText) that raises change notifications when assigned, so
 * bindings update. The initial values set what a new card shows: a dash for stat values, localized
 * text for cooldown and connection status, and empty strings, false flags and null icons
 * elsewhere.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CS2Monitor.ViewModels;

public partial class AccountCard : ObservableObject
{
    /// <summary>
    /// Loc.Get is evaluated once when the card is constructed; the stored string does not follow
    /// later language changes unless the property is reassigned.
    /// </summary>
    [ObservableProperty]
    private string _steamCooldownText = Localization.Loc.Get("L10N_Card_NoActiveCooldown");

    [ObservableProperty]
    private bool _steamCooldownActive;

    [ObservableProperty]
    private string _steamCooldownLevelText = string.Empty;

    [ObservableProperty]
    private bool _steamCooldownAcknowledged;

    /// <summary>
    /// The dash is the placeholder for stats that have no value, while the plain text fields below
    /// start empty instead.
    /// </summary>
    [ObservableProperty]
    private string _steamPremierWinsText = "—";

    [ObservableProperty]
    private string _steamPremierDrawsText = "—";

    [ObservableProperty]
    private string _steamPremierLossesText = "—";

    [ObservableProperty]
    private string _steamWingmanText = "—";

    [ObservableProperty]
    private string _steamSkillText = string.Empty;

    [ObservableProperty]
    private string _steamRankLevelText = "—";

    [ObservableProperty]
    private string _steamRankNameText = string.Empty;

    [ObservableProperty]
    private string _steamCompRegionText = string.Empty;

    [ObservableProperty]
    private string _steamWingmanRegionText = string.Empty;

    [ObservableProperty]
    private string _steamPremierRegionText = string.Empty;

    [ObservableProperty]
    private string _steamRegionsText = string.Empty;

    [ObservableProperty]
    private string _steamCs2LevelText = "—";

    [ObservableProperty]
    private bool _steamCs2LevelVisible;

    [ObservableProperty]
    private bool _steamCs2LevelStale;

    [ObservableProperty]
    private string _steamCs2LevelDetailText = string.Empty;

    [ObservableProperty]
    private string _steamCs2LevelXpText = string.Empty;

    /// <summary>
    /// Like the cooldown text, this default is looked up once at construction.
    /// </summary>
    [ObservableProperty]
    private string _steamLastCheckText = Localization.Loc.Get("L10N_Card_NotConnectedToSteam");

    [ObservableProperty]
    private string _steamLastCheckErrorText = string.Empty;

    [ObservableProperty]
    private bool _steamBreakdownVisible;

    [ObservableProperty]
    private bool _steamRefreshEnabled;

    [ObservableProperty]
    private bool _isSteamCheckRunning;

    [ObservableProperty]
    private bool _steamRankVisible;

    /// <summary>
    /// Each icon is nullable and has its own visibility flag, which starts false; visibility is not
    /// derived from whether the icon is null.
    /// </summary>
    [ObservableProperty]
    private ImageSource? _steamSkillIcon;

    [ObservableProperty]
    private bool _steamSkillIconVisible;

    [ObservableProperty]
    private ImageSource? _steamPremierIcon;

    [ObservableProperty]
    private bool _steamPremierIconVisible;

    [ObservableProperty]
    private ImageSource? _steamWingmanIcon;

    [ObservableProperty]
    private bool _steamWingmanIconVisible;

    /// <summary>
    /// Starts empty, unlike SteamWingmanText, which starts with the dash placeholder.
    /// </summary>
    [ObservableProperty]
    private string _steamWingmanRankText = string.Empty;
}
