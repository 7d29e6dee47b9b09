/*
 * Reacts to changes of the main view model's observable properties through the partial On…Changed
 * hooks that CommunityToolkit.Mvvm's generated setters call after a new value is stored. Most
 * hooks write the new value into the saved settings through PersistSetting, passing a lambda that
 * assigns it to the matching settings member. Others raise change notifications for dependent
 * display properties, or rebuild the filtered collections for accounts, dashboard, history,
 * inventory and trade offers. The CS2 selection hook also bumps a generation counter, so a CS2
 * refresh that is still awaiting can detect that the selection changed under it.
 */
using System;
using System.Linq;
using System.Net.Http;
using System.Net.Http.Json;
using System.Threading;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Threading;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.ViewModels;
using Forms = System.Windows.Forms;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// The source generator turns this field into a public PendingTradeOfferCount property that
    /// raises change notifications.
    /// </summary>
    [ObservableProperty]
    private int pendingTradeOfferCount;

    /// <summary>
    /// Starts empty rather than null. Each change runs OnTradeSearchTextChanged below, which
    /// rebuilds the visible trade offers.
    /// </summary>
    [ObservableProperty] private string tradeSearchText = "";

    // The steam bar shows its running state while the status message is
    // one of the "checking" messages.
    partial void OnStatusMessageChanged(string? value)
    {
        IsSteamCheckRunning = SteamStatusMessage.IsChecking(value);
    }

    partial void OnSidebarBanCountChanged(int value)
    {
        // HasSidebarBanCount is re-announced here because bindings that read it would otherwise
        // not re-evaluate when only the count changes.
        OnPropertyChanged(nameof(HasSidebarBanCount));
    }

    partial void OnSystemAttentionCountChanged(int value)
    {
        // The attention count feeds three separate displays, so all three are re-announced
        // together. QuickSteamValue is also re-announced when the steam badge health changes.
        OnPropertyChanged(nameof(SystemStatusText));
        OnPropertyChanged(nameof(SystemStatusHealthy));
        OnPropertyChanged(nameof(QuickSteamValue));
    }

    partial void OnLastCheckCompletedUtcChanged(DateTime? value)
    {
        OnPropertyChanged(nameof(LastCheckText));
    }

    partial void OnLicensePlanChanged(string value)
    {
        OnPropertyChanged(nameof(LicenseQuickText));
    }

    partial void OnSteamBadgeHealthyChanged(bool value)
    {
        OnPropertyChanged(nameof(QuickSteamValue));
    }

    /// <summary>
    /// Every change of the tag filter text rebuilds the visible cards, and an empty string is passed
    /// through like any other value.
    /// </summary>
    partial void OnTagFilterTextChanged(string? value)
    {
        RebuildVisibleAccounts();
    }

    partial void OnHistorySearchTextChanged(string? value)
    {
        RebuildHistoryAccounts();
    }

    partial void OnAccountSearchTextChanged(string? value)
    {
        RebuildVisibleAccounts();
        // The search text filters both the card view and the dashboard, so both collections are
        // rebuilt.
        RebuildDashboardAccounts();
    }

    partial void OnNotificationsEnabledChanged(bool value)
    {
        // PersistSetting receives a lambda that copies the new value onto the settings object. The
        // same pattern repeats for each toggle below.
        PersistSetting(s => s.NotificationsEnabled = value);
    }
    partial void OnNotifyOnBanChangeChanged(bool value)
    {
        PersistSetting(s => s.NotifyOnBanChange = value);
    }
    partial void OnMinimizeToTrayChanged(bool value)
    {
        PersistSetting(s => s.MinimizeToTray = value);
    }

    // Notification feature toggles + display niceties
    partial void OnNotifyOnVacBanChanged(bool value)
    {
        PersistSetting(s => s.NotifyOnVacBan = value);
    }
    partial void OnNotifyOnVacLiveChanged(bool value)
    {
        PersistSetting(s => s.NotifyOnVacLive = value);
    }
    partial void OnNotifyOnTradeBanChanged(bool value)
    {
        PersistSetting(s => s.NotifyOnTradeBan = value);
    }
    partial void OnNotifyOnBanRemovedChanged(bool value)
    {
        PersistSetting(s => s.NotifyOnBanRemoved = value);
    }
    partial void OnNotifyOnCooldownStartedChanged(bool value)
    {
        PersistSetting(s => s.NotifyOnCooldownStarted = value);
    }
    partial void OnNotifyOnCooldownEndedChanged(bool value)
    {
        PersistSetting(s => s.NotifyOnCooldownEnded = value);
    }
    partial void OnNotifySurfaceCardChanged(bool value)
    {
        PersistSetting(s => s.NotifySurfaceCard = value);
    }
    partial void OnNotifySurfaceToastChanged(bool value)
    {
        PersistSetting(s => s.NotifySurfaceToast = value);
    }
    partial void OnNotifySurfaceWindowsChanged(bool value)
    {
        PersistSetting(s => s.NotifySurfaceWindows = value);
    }
    partial void OnNotifyToastSecondsChanged(int value)
    {
        // Only the stored value is clamped to 2–30: a value of 45 is saved as 30 and 1 is saved as
        // 2. The view-model property itself keeps the unclamped number.
        PersistSetting(s => s.NotifyToastSeconds = Math.Clamp(value, 2, 30));
    }
    partial void OnNotifyCoalesceThresholdChanged(int value)
    {
        // Stored within 2–50: for example, 60 is saved as 50. The bound property is not rewritten.
        PersistSetting(s => s.NotifyCoalesceThreshold = Math.Clamp(value, 2, 50));
    }
    partial void OnInfoShowVacChanged(bool value)
    {
        // Each Info/Hide toggle saves the flag and then reapplies display options, so the open
        // cards reflect the change without a reload.
        PersistSetting(s => s.InfoShowVac = value);
        ApplyDisplayOptions();
    }
    partial void OnInfoShowSteamLevelChanged(bool value)
    {
        PersistSetting(s => s.InfoShowSteamLevel = value);
        ApplyDisplayOptions();
    }
    partial void OnInfoShowOwnedGamesChanged(bool value)
    {
        PersistSetting(s => s.InfoShowOwnedGames = value);
        ApplyDisplayOptions();
    }
    partial void OnInfoShowSteamIdChanged(bool value)
    {
        PersistSetting(s => s.InfoShowSteamId = value);
        ApplyDisplayOptions();
    }
    partial void OnInfoShowPremierChanged(bool value)
    {
        PersistSetting(s => s.InfoShowPremier = value);
        ApplyDisplayOptions();
    }
    partial void OnInfoShowWingmanChanged(bool value)
    {
        PersistSetting(s => s.InfoShowWingman = value);
        ApplyDisplayOptions();
    }
    partial void OnInfoShowCooldownChanged(bool value)
    {
        PersistSetting(s => s.InfoShowCooldown = value);
        ApplyDisplayOptions();
    }
    partial void OnInfoShowWeeklyDropChanged(bool value)
    {
        PersistSetting(s => s.InfoShowWeeklyDrop = value);
        ApplyDisplayOptions();
    }
    partial void OnHideNotesChanged(bool value)
    {
        PersistSetting(s => s.HideNotes = value);
        ApplyDisplayOptions();
    }

    // Properties that affect only the visibility of the account cards;
    // the sidebars and navigation states are not affected.
    partial void OnIsLoadingAccountsChanged(bool value)
    {
        // The empty-state visibility depends on the loading flag, so it is re-announced on every
        // change of that flag.
        OnPropertyChanged(nameof(IsEmptyStateVisible));
    }

    partial void OnGcShowWeeklyDropChanged(bool value)
    {
        PersistSetting(s => s.GcShowWeeklyDrop = value);
        // The weekly drop toggle is the only GC toggle here that also changes page visibility.
        OnPropertyChanged(nameof(WeeklyDropPageVisible));
    }
    partial void OnGcShowWeeklyMissionChanged(bool value)
    {
        PersistSetting(s => s.GcShowWeeklyMission = value);
    }
    partial void OnGcShowStorageUnitsChanged(bool value)
    {
        PersistSetting(s => s.GcShowStorageUnits = value);
    }
    partial void OnGcShowInventoryChanged(bool value)
    {
        PersistSetting(s => s.GcShowInventory = value);
    }

    partial void OnAutoMarkDropClaimedChanged(bool value)
    {
        PersistSetting(s => s.AutoMarkDropClaimed = value);
    }

    partial void OnSelectedCs2AccountChanged(AccountCard? value)
    {
        // Invalidate any in-flight RefreshCs2GcAsync: otherwise its await
        // resume could write the previous account's data into the CS2 page
        // after the user has moved on to another account.
        Interlocked.Increment(ref _cs2GcSelectionGeneration);

        // Clear the loading flag — the previous account's loader
        // state shouldn't leak into the new selection's display.
        IsCs2InventoryLoading = false;

        // The display is cleared when there is no selection, or when the loaded data belongs to a
        // different SteamId (ordinal comparison). Reselecting the account whose data is already
        // loaded keeps the shown data, although the loading flag is still reset above.
        if (value is null || !string.Equals(_cs2GcLoadedSteamId, value.SteamId, StringComparison.Ordinal))
        {
            ClearDisplay();
            // With no selection, the status shows the no-account text. Otherwise it prompts for a
            // refresh, because nothing for this account is loaded.
            Cs2Status = value is null ? Loc.Get("L10N_Cs2_NoPrimeAccount") : Loc.Get("L10N_Cs2_RefreshPrompt");
        }
    }

    partial void OnClipboardAutoClearSecondsChanged(int value)
    {
        // Negative values are saved as 0; for example, -5 becomes 0.
        PersistSetting(s => s.ClipboardAutoClearSeconds = Math.Max(0, value));
    }

    partial void OnCleanLaunchTracesChanged(bool value)
    {
        PersistSetting(s => s.CleanLaunchTraces = value);
    }

    partial void OnLoginInvisibleChanged(bool value)
    {
        PersistSetting(s => s.LoginInvisible = value);
    }

    partial void OnLoginRememberPasswordChanged(bool value)
    {
        PersistSetting(s => s.LoginRememberPassword = value);
    }

    partial void OnSelectedInventoryAccountChanged(AccountCard? value)
    {
        // The inventory URL is re-announced first. Then a load is started for the new selection,
        // which may be null.
        OnPropertyChanged(nameof(InventoryAccountUrl));
        LoadInventoryAsync(value);
    }

    partial void OnInventorySearchTextChanged(string? value)
    {
        // The search text, the valuable-only flag and the sort index all go through the same
        // rebuild of the visible inventory.
        RebuildVisibleInventory();
    }

    partial void OnInventoryOnlyValuableChanged(bool value)
    {
        RebuildVisibleInventory();
    }

    partial void OnInventorySortIndexChanged(int value)
    {
        RebuildVisibleInventory();
    }

    partial void OnAccountsViewModeChanged(int value)
    {
        PersistSetting(s => s.AccountsView = value);
        // IsListView is derived from the view mode, so it is re-announced before the list rows are
        // rebuilt.
        OnPropertyChanged(nameof(IsListView));
        RebuildListRows();
    }

    partial void OnAccountsSortChanged(int value)
    {
        // The sort value goes through NormalizeAccountsSort before it is saved, while the property
        // keeps the raw value. Both the dashboard and the card view are then re-sorted.
        PersistSetting(s => s.AccountsSort = NormalizeAccountsSort(value));
        RebuildDashboardAccounts();
        RebuildVisibleAccounts();
    }

    partial void OnQuickFilterOnlyBannedChanged(bool value)
    {
        // Each quick filter is saved and re-applied to the card view at once. The dashboard is not
        // rebuilt here.
        PersistSetting(s => s.QuickFilterOnlyBanned = value);
        RebuildVisibleAccounts();
    }
    partial void OnQuickFilterOnlyCooldownChanged(bool value)
    {
        PersistSetting(s => s.QuickFilterOnlyCooldown = value);
        RebuildVisibleAccounts();
    }

    partial void OnListHideAccountNameChanged(bool value)
    {
        PersistSetting(s => s.ListHideAccountName = value);
        ApplyDisplayOptions();
    }
    partial void OnListShowCooldownMarkerChanged(bool value)
    {
        PersistSetting(s => s.ListShowCooldownMarker = value);
        ApplyDisplayOptions();
    }
    partial void OnDashboardStatusFilterChanged(int value)
    {
        // The status filter is not persisted; it only re-filters the dashboard.
        RebuildDashboardAccounts();
    }

    // === Trades polling toggles ===
    partial void OnConfirmationsPollEnabledChanged(bool value)
    {
        PersistSetting(s => s.ConfirmationsPollEnabled = value);
    }

    partial void OnConfirmationsPollMinutesChanged(int value)
    {
        // The poll interval is saved as at least one minute, so 0 or a negative value becomes 1.
        PersistSetting(s => s.ConfirmationsPollMinutes = Math.Max(1, value));
    }

    partial void OnTradeOffersPollEnabledChanged(bool value)
    {
        PersistSetting(s => s.TradeOffersPollEnabled = value);
    }

    partial void OnTradeOffersPollMinutesChanged(int value)
    {
        // The same one-minute floor applies to trade offer polling.
        PersistSetting(s => s.TradeOffersPollMinutes = Math.Max(1, value));
    }

    partial void OnTradeSearchTextChanged(string? value)
    {
        // The search text, the direction filter and the sort index all rebuild the visible trade
        // offers the same way.
        RebuildVisibleTradeOffers();
    }

    partial void OnTradeDirectionFilterIndexChanged(int value)
    {
        RebuildVisibleTradeOffers();
    }

    partial void OnTradeSortIndexChanged(int value)
    {
        RebuildVisibleTradeOffers();
    }
}
