using System;
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Data.Models;
using CS2Monitor.Services;

namespace CS2Monitor.ViewModels;

/// <summary>
/// Observable per-account state used by the Cards tile dashboard.
/// </summary>
public partial class AccountCard : ObservableObject
{
    // Steam community user-id (SID64).
    [ObservableProperty] private ulong _sid64;

    // Whether the account is currently online on Steam.
    [ObservableProperty] private bool _steamOnline;

    // Whether the account is currently in game.
    [ObservableProperty] private bool _steamIsInGame;

    // Server-switch eligibility.
    [ObservableProperty] private bool _steamSwitchSupported;

    // Friendly reason shown when Switch is disabled.
    [ObservableProperty] private string _steamSwitchUnavailableReason = string.Empty;

    // Ban window start and end.
    [ObservableProperty] private DateTime? _banStartAt;
    /// <summary>
    /// Either bound may be null; a missing end is how an open-ended ban reaches the card.
    /// </summary>
    [ObservableProperty] private DateTime? _banEndAt;

    // Per-account form input for the persona name.
    [ObservableProperty] private string _personaNameInput = string.Empty;

    // Server-switch execution state.
    [ObservableProperty] private bool _isSteamSwitching;
    /// <summary>
    /// Label for the idle state; it is the text shown whenever no switch is running.
    /// </summary>
    [ObservableProperty] private string _steamSwitchStatusText = "Server Switch";

    // Detail inputs shown on the card.
    [ObservableProperty] private string _nicknameText = string.Empty;
    /// <summary>
    /// Starts empty rather than null, so the text boxes bind without a null check.
    /// </summary>
    [ObservableProperty] private string _noteText = string.Empty;

    // Trust display: the badge binds this view-ready shape directly.
    [ObservableProperty] private TrustLevel _trustLevel = TrustLevel.None;
    /// <summary>
    /// Shown until a trust level is resolved; it pairs with TrustLevel.None.
    /// </summary>
    [ObservableProperty] private string _trustLabel = "Unknown";
    /// <summary>
    /// Starts as the no-trust brush, matching TrustLevel.None until a trust level is applied.
    /// </summary>
    [ObservableProperty] private SolidColorBrush _trustBrush = TrustNoneBrush;

    // Resolved canonical #RRGGBB color value for display and picker state.
    [ObservableProperty] private string _displayColorHex = string.Empty;

    // True when DisplayColorHex is set and colorizes the card edge + banner band;
    // false for the default no-tag state.
    [ObservableProperty] private bool _hasColorTag;

    // Pre-baked SolidColorBrush for XAML binding on the card color strip + banner band.
    [ObservableProperty] private SolidColorBrush _colorBrush = NoColorBrush;

    // Favorite badge on the card (⭐).
    [ObservableProperty] private bool _isFavorite;

    // Saved-login presence.
    [ObservableProperty] private bool _steamLoginSaved;

    // Label for the saved-login button.
    [ObservableProperty] private string _steamSavedLoginButtonText = Localization.Loc.Get("L10N_Btn_SaveLogin");

    // Tags, group and selection state.
    [ObservableProperty] private string _tagsText = string.Empty;
    /// <summary>
    /// Holds unsaved editor input, kept apart from TagsText so typing does not change the displayed
    /// tags.
    /// </summary>
    [ObservableProperty] private string _tagEditorText = string.Empty;
    [ObservableProperty] private string _groupEditorText = string.Empty;
    /// <summary>
    /// Empty means the group has no colour assigned.
    /// </summary>
    [ObservableProperty] private string _groupColorHex = string.Empty;
    [ObservableProperty] private bool _isSelected;

    // Per-account SteamGuard TOTP view state — every card displays its own
    // code and ticking countdown.
    [ObservableProperty]
    private bool _hasSteamGuard;

    [ObservableProperty]
    private string _steamGuardAccountName = string.Empty;

    /// <summary>
    /// Five dashes hold the place of a code before one is generated, so the layout width stays
    /// steady.
    /// </summary>
    [ObservableProperty]
    private string _steamGuardCode = "-----";

    [ObservableProperty]
    private string _steamGuardTimeLeftText = "";

    /// <summary>
    /// Starts from the shared default brush, so the countdown has a colour before the first tick.
    /// </summary>
    [ObservableProperty]
    private SolidColorBrush _steamGuardTimeLeftBrush = MutedBrush;

    /// <summary>
    /// Set only while a manual confirmation fetch runs; the message below reports the result
    /// separately.
    /// </summary>
    [ObservableProperty]
    private bool _isSteamConfirmationsBusy;

    // Confirmation status message. Distinct from IsSteamConfirmationsBusy (manual fetch).
    [ObservableProperty]
    private string _steamConfirmationMessage = string.Empty;
}
