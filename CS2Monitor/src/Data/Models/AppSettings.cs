namespace CS2Monitor.Data.Models;

/// <summary>
/// The app's settings, the single row of the Settings table. A new instance holds the defaults
/// that the first start stores, the same values as the column defaults of the Settings migration.
/// </summary>
public sealed class AppSettings
{
    /// <summary>"Dark", "Light" or "System".</summary>
    public string Theme { get; set; } = "Dark";
    /// <summary>
    /// Keep each initializer equal to the column default that the settings migration adds.
    /// Otherwise an upgraded database and a fresh one start with different values.
    /// </summary>
    public string Language { get; set; } = "en";
    public int RefreshSeconds { get; set; } = 60;
    public bool NotificationsEnabled { get; set; } = true;
    public bool NotifyOnBanChange { get; set; } = true;
    public bool MinimizeToTray { get; set; } = true;
    /// <summary>
    /// Stays false on a new instance; no migration column is added for it.
    /// </summary>
    public bool StartWithWindows { get; set; }

    /// <summary>
    /// Null means no stored geometry. The migration adds these as nullable Settings columns and
    /// drops the old copies from Accounts.
    /// </summary>
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }
    public double? WindowHeight { get; set; }
    /// <summary>
    /// Stored as an INTEGER 0/1 column, unlike the four REAL geometry values above.
    /// </summary>
    public bool? WindowMaximized { get; set; }

    public bool ConfirmationsPollEnabled { get; set; } = true;
    public int ConfirmationsPollMinutes { get; set; } = 5;
    public bool TradeOffersPollEnabled { get; set; } = true;
    public int TradeOffersPollMinutes { get; set; } = 5;
    public int ClipboardAutoClearSeconds { get; set; } = 25;
    public bool CleanLaunchTraces { get; set; }

    public bool AutoMarkDropClaimed { get; set; } = true;
    public bool GcShowWeeklyDrop { get; set; } = true;
    public bool GcShowWeeklyMission { get; set; } = true;
    public bool GcShowStorageUnits { get; set; } = true;
    public bool GcShowInventory { get; set; } = true;

    /// <summary>0 shows the accounts as a grid, 1 as a list.</summary>
    public int AccountsView { get; set; }
    public bool HideNotes { get; set; }
    public bool ListHideAccountName { get; set; }
    public bool ListShowCooldownMarker { get; set; } = true;
    public bool ListShowUnreadBadge { get; set; } = true;
    public bool ListShowWeeklyDropMarker { get; set; } = true;
    public int AccountsSort { get; set; }
    public bool QuickFilterOnlyBanned { get; set; }
    public bool QuickFilterOnlyCooldown { get; set; }

    public bool InfoShowVac { get; set; } = true;
    public bool InfoShowSteamLevel { get; set; } = true;
    public bool InfoShowOwnedGames { get; set; } = true;
    public bool InfoShowSteamId { get; set; } = true;
    public bool InfoShowPremier { get; set; } = true;
    public bool InfoShowWingman { get; set; } = true;
    public bool InfoShowCooldown { get; set; } = true;
    public bool InfoShowWeeklyDrop { get; set; } = true;

    public bool NotifyOnVacBan { get; set; } = true;
    public bool NotifyOnVacLive { get; set; } = true;
    public bool NotifyOnTradeBan { get; set; } = true;
    public bool NotifyOnBanRemoved { get; set; } = true;
    public bool NotifyOnCooldownStarted { get; set; } = true;
    public bool NotifyOnCooldownEnded { get; set; } = true;
    public bool NotifySurfaceCard { get; set; } = true;
    public bool NotifySurfaceToast { get; set; } = true;
    /// <summary>
    /// The only notification surface that is off by default; its migration default is 0 to match.
    /// </summary>
    public bool NotifySurfaceWindows { get; set; }
    public int NotifyToastSeconds { get; set; } = 6;
    public int NotifyCoalesceThreshold { get; set; } = 5;

    public bool LoginInvisible { get; set; }
    public bool LoginDisableCloud { get; set; }
    public bool LoginDisableNews { get; set; }
    public bool LoginDisableRemotePlay { get; set; }
    public bool LoginDisableWorkshop { get; set; }
    public bool LoginRememberPassword { get; set; } = true;

    public DateTime UpdatedAt { get; set; } = DateTime.UtcNow;
}
