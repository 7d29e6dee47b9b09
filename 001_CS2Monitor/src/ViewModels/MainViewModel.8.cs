using System;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Contracts;
using Microsoft.Web.WebView2.Core;
using System.IO.Compression;
using System.Net.Http;
using System.Net.Http.Json;
using System.Security.Cryptography;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Windows;
using System.Windows.Threading;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    [ObservableProperty]
    string updateReleaseDate = string.Empty;

    [ObservableProperty]
    string updateOptionalMessage = string.Empty;

    [ObservableProperty]
    bool updateIsMandatory;

    [ObservableProperty]
    bool updateIsApplying;

    [ObservableProperty]
    string updateError = string.Empty;

    [ObservableProperty]
    string tagFilterText = string.Empty;

    /// <summary>
    /// Every card's tag highlight follows the filter text, and an empty string is passed through
    /// like any other value.
    /// </summary>
    partial void OnTagFilterTextChanged(string value)
    {
        foreach (var account in AccountCards)
            account.UpdateTagHighlight(value);
    }

    [ObservableProperty]
    string historySearchText = string.Empty;

    [ObservableProperty]
    bool hasNoHistorySearchMatches;

    [ObservableProperty]
    AccountCard? selectedHistoryAccount;

    [ObservableProperty]
    int historyTotalBans;

    [ObservableProperty]
    int historyAccountsWithBans;

    [ObservableProperty]
    int historyActiveBans;

    [ObservableProperty]
    int historyActiveCooldowns;

    [ObservableProperty]
    string historyNewestBanText = string.Empty;

    [ObservableProperty]
    string accountSearchText = string.Empty;
    /// <summary>
    /// Any change to the search text re-runs the account filter, including a change to an empty
    /// string.
    /// </summary>
    partial void OnAccountSearchTextChanged(string value) => ApplyAccountSearchFilter();

    [ObservableProperty]
    bool hasNoAccountSearchMatches;

    /// <summary>
    /// This is one of several notification flags. Each one's change handler pushes the whole
    /// settings set rather than only the flag that changed.
    /// </summary>
    [ObservableProperty]
    bool notificationsEnabled = true;

    partial void OnNotificationsEnabledChanged(bool value)
    {
        // While _suppressNotificationSettingsCallbacks is set, as when the properties are filled
        // in bulk, nothing is pushed. Without it, each assignment would push a half-updated
        // settings set.
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool notifyOnBanChange = true;

    partial void OnNotifyOnBanChangeChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool minimizeToTray = false;

    partial void OnMinimizeToTrayChanged(bool value)
    {
        // Only this flag guards the write to _settingsManager, so loading the stored value back
        // into the property does not write it out again.
        if (!_suppressSettingsSave)
            _settingsManager.MinimizeToTray = value;
    }

    [ObservableProperty]
    bool notifyOnVacBan = true;

    partial void OnNotifyOnVacBanChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool notifyOnVacLive = true;

    partial void OnNotifyOnVacLiveChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool notifyOnTradeBan = true;

    partial void OnNotifyOnTradeBanChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool notifyOnBanRemoved = true;

    partial void OnNotifyOnBanRemovedChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool notifyOnCooldownStarted = true;

    partial void OnNotifyOnCooldownStartedChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool notifyOnCooldownEnded = true;

    partial void OnNotifyOnCooldownEndedChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    /// <summary>
    /// The card is the only notification surface on by default. Toast and Windows notifications
    /// start off until the user or the loaded settings turn them on.
    /// </summary>
    [ObservableProperty]
    bool notifySurfaceCard = true;

    partial void OnNotifySurfaceCardChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool notifySurfaceToast;

    partial void OnNotifySurfaceToastChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool notifySurfaceWindows;

    partial void OnNotifySurfaceWindowsChanged(bool value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    /// <summary>
    /// A toast's display time in seconds. Changing it pushes the full notification settings like
    /// the toggles do, and no range is enforced here.
    /// </summary>
    [ObservableProperty]
    int notifyToastSeconds = 8;

    partial void OnNotifyToastSecondsChanged(int value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    /// <summary>
    /// Changing the coalescing threshold also pushes the full settings. Nothing here checks for
    /// zero or negative values.
    /// </summary>
    [ObservableProperty]
    int notifyCoalesceThreshold = 3;

    partial void OnNotifyCoalesceThresholdChanged(int value)
    {
        if (!_suppressNotificationSettingsCallbacks)
            PushNotificationSettings();
    }

    [ObservableProperty]
    bool infoShowVac = true;

    partial void OnInfoShowVacChanged(bool value)
    {
        // Only the save is guarded by _suppressSettingsSave. PushInfoCardSettings runs on every
        // change, even during a suppressed load, so the info card always shows the current
        // toggles.
        if (!_suppressSettingsSave) _settingsManager.InfoCardShowVac = value;
        PushInfoCardSettings();
    }

    [ObservableProperty]
    bool infoShowSteamLevel = true;

    partial void OnInfoShowSteamLevelChanged(bool value)
    {
        if (!_suppressSettingsSave) _settingsManager.InfoCardShowSteamLevel = value;
        PushInfoCardSettings();
    }

    [ObservableProperty]
    bool infoShowOwnedGames = true;

    partial void OnInfoShowOwnedGamesChanged(bool value)
    {
        if (!_suppressSettingsSave) _settingsManager.InfoCardShowOwnedGames = value;
        PushInfoCardSettings();
    }

    /// <summary>
    /// Off by default, unlike the other info card fields. It is stored and pushed the same way.
    /// </summary>
    [ObservableProperty]
    bool infoShowSteamId = false;

    partial void OnInfoShowSteamIdChanged(bool value)
    {
        if (!_suppressSettingsSave) _settingsManager.InfoCardShowSteamId = value;
        PushInfoCardSettings();
    }
}
