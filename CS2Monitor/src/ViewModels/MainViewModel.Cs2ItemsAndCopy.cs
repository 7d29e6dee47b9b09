/*
 * Drives the CS2 section of the main view model and its account copy actions. The drop-claim and
 * storage-unit commands first read the selection generation. They then call the GC client with the
 * selected account's saved session and discard the result if the selection changed while they
 * waited. A successful result replaces the shared _cs2GcSnapshot and _cs2GcInventory fields, and
 * ApplySnapshot rebuilds every bound text and collection from it, while RebuildUnitContents
 * narrows the inventory to the open unit. Icons come from a separate inventory fetch keyed by
 * asset id, with the snapshot's image URL as fallback. Copy actions resolve one account value,
 * show a localized reason when it is empty, and pass secrets to the clipboard service with
 * auto-clear.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;
using CS2Monitor.Services.Steam.Cs2Gc;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Redeems weekly drop items one at a time. It uses the checked reward rows, or every offered
    /// row when none is checked, capped at the redeemable balance when that balance is positive.
    /// Example: three rows offered, none checked, balance 2, so only the first two rows are
    /// redeemed.
    /// </summary>
    [RelayCommand]
    private async Task ClaimCs2DropAsync()
    {
        var card = SelectedCs2Account;
        if (card is null) { Cs2Status = Loc.Get("L10N_Cs2_SelectAccount"); return; }
        // The generation is captured before any await, so IsCs2SelectionStillCurrent can later
        // tell whether the user has moved to another account.
        var generation = Volatile.Read(ref _cs2GcSelectionGeneration);
        var client = Client;
        if (client is null) return;
        var session = LoadCmSession(card.SteamId);
        if (session is null || !session.HasRefreshToken || string.IsNullOrWhiteSpace(session.AccountName))
        {
            Cs2Status = Loc.Get("L10N_Cs2_NoSession");
            return;
        }
        // The reward comes from the last loaded snapshot, so without a prior load the status
        // reports that no drop is available.
        var reward = _cs2GcSnapshot?.Reward;
        if (reward is null || !reward.Available)
        {
            Cs2Status = Loc.Get("L10N_Cs2_DropNone");
            return;
        }
        var selected = Cs2RewardItems.Where(r => r.IsSelected).ToList();
        var chosen = selected.Count > 0 ? selected : [.. Cs2RewardItems];
        if (chosen.Count == 0)
        {
            Cs2Status = Loc.Get("L10N_Cs2_DropNone");
            return;
        }
        // A balance of 0 is treated as no cap, and the chosen list is kept whole.
        if (reward.RedeemableBalance > 0 && chosen.Count > reward.RedeemableBalance)
            chosen = [.. chosen.Take((int)reward.RedeemableBalance)];
        var aid = AccountId32(card.SteamId);
        var claimedIds = new List<ulong>();
        var claimedNames = new List<string>();
        IsCs2Busy = true;
        try
        {
            foreach (var row in chosen)
            {
                // Every call passes the GenerationTime and balance read before the loop, not
                // values from the snapshot returned by the previous redeem.
                var result = await client.RedeemAsync(card.SteamId, session.AccountName, session.RefreshToken, _cs2GcSchema, row.Id, reward.GenerationTime, reward.RedeemableBalance, aid, CancellationToken.None);
                // A stale selection shows nothing, but items already claimed in this loop are
                // still written to the database.
                if (!IsCs2SelectionStillCurrent(generation, card.SteamId))
                {
                    if (claimedIds.Count > 0) await PersistClaimAsync(card.SteamId, claimedIds, claimedNames, reward);
                    return;
                }
                if (!result.Ok || result.Snapshot is null)
                {
                    // A failure stops the loop; items redeemed before it are still shown and
                    // persisted.
                    if (claimedIds.Count > 0)
                    {
                        // Shows the snapshot from the last successful redeem in this loop before
                        // the error text replaces the status.
                        ApplySnapshot(_cs2GcSnapshot!);
                        await PersistClaimAsync(card.SteamId, claimedIds, claimedNames, reward);
                    }
                    Cs2Status = Loc.Format("L10N_Cs2_ClaimFailed", result.Error ?? string.Empty);
                    return;
                }
                claimedIds.Add(row.Id);
                claimedNames.Add(row.Name);
                // Each success replaces the shared snapshot and inventory, so after the loop they
                // reflect the last redeem.
                _cs2GcSnapshot = result.Snapshot;
                _cs2GcInventory = result.Inventory ?? [];
            }
            if (!IsCs2SelectionStillCurrent(generation, card.SteamId)) return;
            ApplySnapshot(_cs2GcSnapshot!);
            await PersistClaimAsync(card.SteamId, claimedIds, claimedNames, reward);
            // The database write also awaits, so the selection is checked again before the status
            // lists the claimed names.
            if (!IsCs2SelectionStillCurrent(generation, card.SteamId)) return;
            Cs2Status = Loc.Format("L10N_Cs2_Claimed", string.Join(", ", claimedNames));
        }
        catch (Exception ex) { Cs2Status = Loc.Format("L10N_Cs2_ClaimFailed", ex.Message); }
        finally { IsCs2Busy = false; }
    }

    /// <summary>
    /// Records a claim on the stored account row: the reward generation, the ids joined with
    /// commas, the names joined with " | ", and the next weekly reset computed from the current UTC
    /// time. When no account is found nothing is written, and exceptions are swallowed so the
    /// caller's status message is unaffected.
    /// </summary>
    private async Task PersistClaimAsync(string steamId64, List<ulong> ids, List<string> names, Cs2WeeklyReward reward)
    {
        try
        {
            var account = await _db.GetAccountBySteamIdAsync(steamId64);
            if (account is null) return;
            account.WeeklyDropClaimedGeneration = reward.GenerationTime;
            account.WeeklyDropClaimedIds = string.Join(",", ids);
            account.WeeklyDropClaimedNames = string.Join(" | ", names);
            account.WeeklyDropResetUnix = Cs2WeeklyReset.NextWeeklyResetUnix(DateTimeOffset.UtcNow.ToUnixTimeSeconds());
            await _db.UpdateAccountCs2GcStateAsync(account);
        }
        catch { }
    }

    /// <summary>
    /// Runs only when the auto-mark option is on and Cs2WeeklyDrop.ShouldPersistClaim agrees for
    /// the reward kind and the stored reset time. It stamps the account with the next weekly reset
    /// and, when nonzero, the reward generation.
    /// </summary>
    private void MaybeAutoMarkClaimed(Cs2Snapshot snapshot, Account account)
    {
        if (!AutoMarkDropClaimed || account is null) return;
        var reward = snapshot.Reward;
        var now = DateTimeOffset.UtcNow.ToUnixTimeSeconds();
        var resetAnchor = Cs2WeeklyReset.NextWeeklyResetUnix(now);
        if (!Cs2WeeklyDrop.ShouldPersistClaim(reward.Kind, AutoMarkDropClaimed, account.WeeklyDropResetUnix, now)) return;

        account.WeeklyDropResetUnix = resetAnchor;
        // A zero GenerationTime keeps the generation already stored on the account.
        if (reward.GenerationTime != 0)
            account.WeeklyDropClaimedGeneration = reward.GenerationTime;
        // The update is started without being awaited, so neither its completion nor any failure
        // is observed here.
        _ = _db.UpdateAccountCs2GcStateAsync(account);
    }

    [RelayCommand]
    private async Task OpenCs2UnitAsync(Cs2ItemRow? row)
    {
        // Only a storage-unit row can be opened, and only while an account is selected.
        if (row is null || !row.IsStorageUnit || SelectedCs2Account is not { } card) return;
        IsCs2Busy = true;
        try
        {
            // RunUnitActionCoreAsync supplies the client, login name and refresh token, and
            // applies any returned snapshot and inventory before this method marks the unit as
            // open.
            var result = await RunUnitActionCoreAsync(card, (client, accountName, token) =>
                client.LoadUnitAsync(card.SteamId, accountName, token, _cs2GcSchema, row.Id, CancellationToken.None));
            if (result.StaleSelection) { return; }
            if (!result.Ok) { Cs2Status = result.Error ?? Loc.Get("L10N_Cs2_Failed"); return; }
            // The open unit id is set only after success; RebuildUnitContents then filters the
            // inventory already stored by the core call down to this unit.
            _cs2GcOpenUnitId = row.Id;
            Cs2HasOpenUnit = true;
            Cs2OpenUnitName = row.Name;
            RebuildUnitContents();
        }
        finally { IsCs2Busy = false; }
    }

    [RelayCommand]
    private async Task CloseCs2UnitAsync()
    {
        // Clears the open-unit state locally; no GC request is made.
        _cs2GcOpenUnitId = 0;
        Cs2HasOpenUnit = false;
        Cs2OpenUnitName = string.Empty;
        Cs2UnitContents.Clear();
        Cs2UnitContentsEmpty = false;
        await Task.CompletedTask;
    }

    [RelayCommand]
    private async Task MoveSelectedIntoUnitAsync()
    {
        var card = SelectedCs2Account;
        // A zero unit id counts as no open unit, whatever the flag says.
        if (card is null || !Cs2HasOpenUnit || _cs2GcOpenUnitId == 0) { Cs2Status = Loc.Get("L10N_Cs2_SelectUnitFirst"); return; }
        // The selection is copied to a list first because each move can replace Cs2Inventory
        // through ApplySnapshot.
        var rows = Cs2Inventory.Where(r => r.IsSelected).ToList();
        if (rows.Count == 0) { Cs2Status = Loc.Get("L10N_Cs2_SelectItemsFirst"); return; }
        // Captured so later moves keep targeting this unit even if a returned snapshot omits it
        // and ApplySnapshot resets _cs2GcOpenUnitId.
        var unitId = _cs2GcOpenUnitId;
        IsCs2Busy = true;
        try
        {
            // Items move one request at a time; the first failure stops the rest, and earlier
            // moves stay in place.
            foreach (var row in rows)
            {
                var result = await RunUnitActionCoreAsync(card, (client, accountName, token) =>
                    client.MoveIntoUnitAsync(card.SteamId, accountName, token, _cs2GcSchema, unitId, row.Id, CancellationToken.None));
                if (result.StaleSelection) { return; }
                if (!result.Ok) { Cs2Status = Loc.Format("L10N_Cs2_MoveFailed", result.Error ?? string.Empty); return; }
            }
            Cs2Status = Loc.Get("L10N_Cs2_Moved");
        }
        finally { IsCs2Busy = false; }
    }

    [RelayCommand]
    private async Task MoveOutAsync(Cs2ItemRow? row)
    {
        // Does nothing unless a row, a selected account and an open unit are all present.
        if (row is null || SelectedCs2Account is not { } card || !Cs2HasOpenUnit || _cs2GcOpenUnitId == 0) return;
        var unitId = _cs2GcOpenUnitId;
        IsCs2Busy = true;
        try
        {
            var result = await RunUnitActionCoreAsync(card, (client, accountName, token) =>
                client.MoveOutOfUnitAsync(card.SteamId, accountName, token, _cs2GcSchema, unitId, row.Id, CancellationToken.None));
            if (result.StaleSelection) { return; }
            Cs2Status = result.Ok ? Loc.Get("L10N_Cs2_Moved") : Loc.Format("L10N_Cs2_MoveFailed", result.Error ?? string.Empty);
        }
        finally { IsCs2Busy = false; }
    }

    /// <summary>
    /// Shared path for unit actions: captures the selection generation, requires a client plus a
    /// session holding a refresh token and an account name, runs the action, and returns Stale if
    /// the selection changed during the call. Otherwise any returned snapshot replaces the shared
    /// one and is applied, and any returned inventory replaces the stored one before the unit
    /// contents are rebuilt.
    /// </summary>
    private async Task<Cs2GcActionResult> RunUnitActionCoreAsync(
        AccountCard card,
        Func<Cs2GcClient, string, string, Task<Cs2GcActionResult>> action)
    {
        var generation = Volatile.Read(ref _cs2GcSelectionGeneration);
        var client = Client;
        var session = LoadCmSession(card.SteamId);
        if (client is null || session is null || !session.HasRefreshToken || string.IsNullOrWhiteSpace(session.AccountName))
        {
            Cs2Status = Loc.Get("L10N_Cs2_NoSession");
            // The same text goes out as the Error, so callers that set their own message keep
            // the cause.
            return new Cs2GcActionResult { Ok = false, Error = Cs2Status };
        }
        var result = await action(client, session.AccountName, session.RefreshToken);
        if (!IsCs2SelectionStillCurrent(generation, card.SteamId)) { return Cs2GcActionResult.Stale(); }
        if (result.Snapshot is not null) { _cs2GcSnapshot = result.Snapshot; ApplySnapshot(result.Snapshot); }
        if (result.Inventory is not null) { _cs2GcInventory = result.Inventory; RebuildUnitContents(); }
        return result;
    }

    /// <summary>
    /// Rewrites every CS2 display property from one snapshot, leaving level, XP and mission texts
    /// blank when their part is not valid. Reward items and storage units are cleared and refilled,
    /// and change notifications for Cs2HasRewardItems and Cs2HasStorageUnits are raised explicitly
    /// after each refill.
    /// </summary>
    private void ApplySnapshot(Cs2Snapshot snapshot)
    {
        Cs2HasSnapshot = true;
        Cs2ProgressValid = snapshot.Progress.Valid;
        Cs2LevelText = snapshot.Progress.Valid ? Loc.Format("L10N_Cs2_Level", snapshot.Progress.Level) : string.Empty;
        Cs2XpText = snapshot.Progress.Valid ? Loc.Format("L10N_Cs2_MissionXp", snapshot.Progress.XpInLevel) : string.Empty;
        Cs2RewardLoaded = snapshot.Reward.Loaded;
        Cs2RewardAvailable = snapshot.Reward.Available;
        // Any kind other than Available or Claimed shows the no-drop text.
        Cs2RewardStatusText = snapshot.Reward.Kind switch
        {
            Cs2WeeklyDropKind.Available => Loc.Format("L10N_Cs2_DropAvailable", snapshot.Reward.RedeemableBalance),
            Cs2WeeklyDropKind.Claimed => Loc.Get("L10N_Cs2_DropClaimed"),
            _ => Loc.Get("L10N_Cs2_DropNone"),
        };
        Cs2RewardItems.Clear();
        foreach (var item in snapshot.Reward.Items)
            Cs2RewardItems.Add(Cs2ItemRow.From(item, IconFor(item.Id, item.ImageUrl)));
        OnPropertyChanged(nameof(Cs2HasRewardItems));
        Cs2MissionValid = snapshot.Mission.Valid;
        Cs2MissionName = snapshot.Mission.Name;
        Cs2MissionProgressText = snapshot.Mission.Valid ? Loc.Format("L10N_Cs2_MissionProgress", snapshot.Mission.Progress, snapshot.Mission.Target) : string.Empty;
        Cs2MissionXpText = snapshot.Mission.Valid ? Loc.Format("L10N_Cs2_MissionXp", snapshot.Mission.Xp) : string.Empty;
        // The inventory is replaced with a new array, unlike the reward and unit collections,
        // which are refilled in place.
        Cs2Inventory = snapshot.Items.Select(item => Cs2ItemRow.From(item, IconFor(item.Id, item.ImageUrl))).ToArray();
        Cs2StorageUnits.Clear();
        foreach (var unit in snapshot.Units)
            Cs2StorageUnits.Add(Cs2ItemRow.From(unit, IconFor(unit.Id, unit.ImageUrl)));
        OnPropertyChanged(nameof(Cs2HasStorageUnits));
        // If the open unit is missing from the new snapshot, the open-unit state is reset, so
        // RebuildUnitContents below leaves the contents list empty.
        if (_cs2GcOpenUnitId != 0 && !snapshot.Units.Any(u => u.Id == _cs2GcOpenUnitId))
        {
            _cs2GcOpenUnitId = 0;
            Cs2HasOpenUnit = false;
            Cs2OpenUnitName = string.Empty;
        }
        RebuildUnitContents();
    }

    /// <summary>
    /// Fills the contents list from the stored inventory with items whose CasketId matches the open
    /// unit, excluding storage units themselves. Cs2UnitContentsEmpty is true only when a unit is
    /// open and holds nothing; with no unit open it stays false.
    /// </summary>
    private void RebuildUnitContents()
    {
        Cs2UnitContents.Clear();
        if (_cs2GcOpenUnitId == 0) { Cs2UnitContentsEmpty = false; return; }
        foreach (var econ in _cs2GcInventory.Where(i => i.CasketId == _cs2GcOpenUnitId && !i.IsStorageUnit))
            Cs2UnitContents.Add(RowFromEcon(econ));
        Cs2UnitContentsEmpty = Cs2UnitContents.Count == 0;
    }

    /// <summary>
    /// With a schema loaded, the row uses the resolved name, border colour and image. Without one,
    /// the name comes from the def index (DefIndex 7 gives "Item #7") and the icon has no fallback
    /// URL.
    /// </summary>
    private Cs2ItemRow RowFromEcon(Cs2EconItemData econ)
    {
        if (_cs2GcSchema is { } schema)
        {
            var resolved = schema.Resolve(econ);
            return Cs2ItemRow.From(
                new Cs2DisplayItem { Id = econ.Id, Name = resolved.Name, BorderRgb = resolved.BorderRgb, CasketId = econ.CasketId, ImageUrl = resolved.ImageUrl },
                IconFor(econ.Id, resolved.ImageUrl));
        }
        return Cs2ItemRow.From(new Cs2DisplayItem { Id = econ.Id, Name = $"Item #{econ.DefIndex}", CasketId = econ.CasketId }, IconFor(econ.Id));
    }

    /// <summary>
    /// Rebuilds the asset-id-to-icon map from an inventory fetch capped at MaxInventoryCount. The
    /// map is cleared first, so a failed outcome, a changed selection or an exception leaves it
    /// empty and IconFor falls back.
    /// </summary>
    private async Task LoadCs2IconsAsync(string steamId64, int generation)
    {
        _cs2IconByAssetId.Clear();
        var inventory = InventoryService;
        if (inventory is null) return;
        try
        {
            var (outcome, items) = await inventory.GetInventoryAsync(steamId64, MaxInventoryCount, CancellationToken.None);
            if (outcome != SteamInventoryOutcome.Success || !IsCs2SelectionStillCurrent(generation, steamId64)) return;
            foreach (var item in items)
                if (item.HasIcon) _cs2IconByAssetId[item.AssetId] = item.IconUrlLarge;
        }
        catch { }
    }

    /// <summary>
    /// On a miss, this overload returns an empty string and the next one returns the caller's
    /// fallback URL.
    /// </summary>
    private string IconFor(ulong assetId) => _cs2IconByAssetId.TryGetValue(assetId, out var url) ? url : string.Empty;
    private string IconFor(ulong assetId, string fallbackUrl) => _cs2IconByAssetId.TryGetValue(assetId, out var url) ? url : fallbackUrl;

    /// <summary>
    /// Resets every CS2 display property, collection, open-unit field and cached snapshot and
    /// inventory to the no-data state.
    /// </summary>
    private void ClearDisplay()
    {
        Cs2HasSnapshot = false;
        Cs2ProgressValid = false;
        Cs2LevelText = string.Empty;
        Cs2XpText = string.Empty;
        Cs2RewardLoaded = false;
        Cs2RewardAvailable = false;
        Cs2RewardStatusText = string.Empty;
        Cs2MissionValid = false;
        Cs2MissionName = string.Empty;
        Cs2MissionProgressText = string.Empty;
        Cs2MissionXpText = string.Empty;
        _cs2GcOpenUnitId = 0;
        Cs2HasOpenUnit = false;
        Cs2OpenUnitName = string.Empty;
        Cs2UnitContentsEmpty = false;
        Cs2RewardItems.Clear();
        Cs2Inventory = [];
        Cs2StorageUnits.Clear();
        Cs2UnitContents.Clear();
        OnPropertyChanged(nameof(Cs2HasRewardItems));
        OnPropertyChanged(nameof(Cs2HasStorageUnits));
        _cs2GcSnapshot = null;
        _cs2GcInventory = [];
    }

    internal static uint AccountId32(string steamId64)
        => SteamId.ToAccountId32(steamId64);

    private void ApplyPersistedIdentitySettings()
    {
        // A negative stored value is clamped to 0.
        ClipboardAutoClearSeconds = Math.Max(0, _settings.Current.ClipboardAutoClearSeconds);
        CleanLaunchTraces = _settings.Current.CleanLaunchTraces;
        LoginInvisible = _settings.Current.LoginInvisible;
        LoginRememberPassword = _settings.Current.LoginRememberPassword;
    }

    /// <summary>
    /// Copies one account value to the clipboard and reports the outcome in StatusMessage,
    /// completing synchronously. Login, password, guard code and trade link are flagged as secret,
    /// and every copy passes ClipboardAutoClearSeconds.
    /// </summary>
    public Task CopyAccountValueAsync(AccountCard card, AccountCopyKind kind)
    {
        if (card is null)
        {
            StatusMessage = Loc.Get("L10N_Main_ChooseAccount");
            return Task.CompletedTask;
        }
        var (value, errorMessage) = ResolveCopyValue(card, kind);
        // An empty value means there is nothing to copy and its error text is shown; for unlisted
        // kinds that text is empty.
        if (string.IsNullOrEmpty(value))
        {
            StatusMessage = errorMessage;
            return Task.CompletedTask;
        }
        var isSecret = kind is AccountCopyKind.Login or AccountCopyKind.Password or AccountCopyKind.GuardCode or AccountCopyKind.TradeLink;
        var ok = ClipboardService.Copy(value, isSecret, ClipboardAutoClearSeconds);
        StatusMessage = ok
            ? Loc.Format("L10N_Copy_Copied", Loc.Get(CopyLabelKey(kind)))
            : Loc.Get("L10N_Main_CopyFailed");
        return Task.CompletedTask;
    }

    /// <summary>
    /// Any kind not listed, including TradeLink, maps to the trade link label.
    /// </summary>
    private static string CopyLabelKey(AccountCopyKind kind) => kind switch
    {
        AccountCopyKind.Login => "L10N_Copy_Login",
        AccountCopyKind.Password => "L10N_Copy_Password",
        AccountCopyKind.GuardCode => "L10N_Copy_GuardCode",
        AccountCopyKind.SteamId => "L10N_Copy_SteamId",
        AccountCopyKind.ProfileUrl => "L10N_Copy_ProfileUrl",
        AccountCopyKind.FriendCode => "L10N_Copy_FriendCode",
        _ => "L10N_Copy_TradeLink",
    };

    /// <summary>
    /// Returns either a value with an empty error, or null with a localized reason.
    /// </summary>
    private (string? Value, string Error) ResolveCopyValue(AccountCard card, AccountCopyKind kind)
    {
        switch (kind)
        {
            case AccountCopyKind.SteamId:
                return string.IsNullOrWhiteSpace(card.SteamId)
                    ? (null, Loc.Get("L10N_Copy_NoSteamId"))
                    : (card.SteamId, string.Empty);
            case AccountCopyKind.ProfileUrl:
                return string.IsNullOrWhiteSpace(card.SteamId)
                    ? (null, Loc.Get("L10N_Copy_NoSteamId"))
                    : ($"https://steamcommunity.com/profiles/{card.SteamId}", string.Empty);
            case AccountCopyKind.FriendCode:
                return !card.HasSteamFriendCode
                    ? (null, Loc.Get("L10N_Copy_NoFriendCode"))
                    : (card.SteamFriendCodeText, string.Empty);
            case AccountCopyKind.GuardCode:
                if (!card.HasSteamGuard)
                    return (null, Loc.Get("L10N_Copy_NoGuard"));
                // The guard code is generated at call time, and an empty code is reported the same
                // way as an account without a guard.
                var code = GetCurrentSteamGuardCode(card.SteamId);
                return string.IsNullOrEmpty(code) ? (null, Loc.Get("L10N_Copy_NoGuard")) : (code, string.Empty);
            case AccountCopyKind.Login:
                // The error is empty even when no name is found, so a missing login leaves the
                // status blank.
                return (ResolveLoginName(card), string.Empty);
            case AccountCopyKind.Password:
            {
                // A missing credential store and a missing saved entry both report no login.
                var saved = ResolveCredentialStore()?.TryLoad(card.SteamId);
                return saved is null ? (null, Loc.Get("L10N_Copy_NoLogin")) : (saved.Password, string.Empty);
            }
            case AccountCopyKind.TradeLink:
            {
                // Takes the first trade link row whose 64-bit id matches exactly, compared
                // ordinally.
                var row = TradeLinks.FirstOrDefault(r => string.Equals(r.AccountSteamId64, card.SteamId, StringComparison.Ordinal));
                return row is null || string.IsNullOrWhiteSpace(row.Link)
                    ? (null, Loc.Get("L10N_Copy_NoTradeLink"))
                    : (row.Link, string.Empty);
            }
            default:
                return (null, string.Empty);
        }
    }

    /// <summary>
    /// Prefers the saved session's account name, then the guard entry's, then the card's own login
    /// name, and trims whichever is the first non-blank one.
    /// </summary>
    private string? ResolveLoginName(AccountCard card)
    {
        var session = SessionStore?.TryLoad(card.SteamId);
        if (session?.AccountName is { } sessionLogin && !string.IsNullOrWhiteSpace(sessionLogin)) return sessionLogin.Trim();
        if (_steamGuard.Get(card.SteamId)?.AccountName is { } guardLogin && !string.IsNullOrWhiteSpace(guardLogin)) return guardLogin.Trim();
        if (!string.IsNullOrWhiteSpace(card.SteamLoginName)) return card.SteamLoginName.Trim();
        return null;
    }

    private SteamSessionStore? SessionStore => Resolve<SteamSessionStore>();

    private SteamCredentialStore? ResolveCredentialStore() => Resolve<SteamCredentialStore>();
}
