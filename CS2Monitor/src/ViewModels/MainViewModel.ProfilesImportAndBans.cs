/*
 * Imports Steam profiles as account cards, keeps their community data (name, avatar, public VAC
 * and game bans) current, and records, restarts and removes ban timers for them. Import has two
 * steps: PreviewProfileAsync resolves a link into a lookup held in Preview, and AddAccountAsync
 * turns that lookup into a database row, a cloud entry through _apiService and a card in Accounts.
 * Ban commands write the local database first, then update the card, then mirror the change to the
 * cloud, where copies are matched by start and end times. Profile loads fetch off the UI thread
 * and apply results through the dispatcher, with PersistPublicBansAsync and
 * PersistProfilePatchAsync writing the results back. IsBusy keeps preview and add from
 * overlapping.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Api;
using CS2Monitor.Services.Steam;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;

namespace CS2Monitor.ViewModels;

public partial class MainViewModel : ObservableObject, IDisposable
{
    /// <summary>
    /// Refreshes every saved card one after another: fetch the community profile in the background,
    /// then apply it and persist bans and name or avatar changes on the UI thread. It does nothing
    /// when the profile service is not registered or there are no accounts.
    /// </summary>
    private async Task RefreshCommunityProfilesAsync()
    {
        if (AppHost.GetService(typeof(SteamCommunityProfileService)) is not SteamCommunityProfileService service)
            return;

        if (Accounts.Count == 0)
            return;
        // The loop runs over a copy, so cards added or removed in Accounts during the awaits below
        // do not change which cards this pass visits.
        var snapshot = Accounts.ToList();
        foreach (var card in snapshot)
        {
            if (string.IsNullOrWhiteSpace(card.SteamId)) continue;
            SteamCommunityProfile? profile;
            // Any exception from the fetch becomes a null profile, which ApplyCommunityProfile
            // receives as "no profile". ConfigureAwait(false) lets the code after this await run
            // off the UI thread, so card changes must go through the dispatcher below.
            try { profile = await Task.Run(() => service.FetchAsync(card.SteamId)).ConfigureAwait(false); }
            catch { profile = null; }

            var dispatcher = Application.Current?.Dispatcher;
            // Without a running application there is no dispatcher, and the whole loop stops, not
            // just this card.
            if (dispatcher == null) return;
            await dispatcher.InvokeAsync(() =>
            {
                card.ApplyCommunityProfile(profile);
                // This task is not awaited, so the next card is not held up by the database write;
                // a database error is logged inside the method.
                PersistPublicBansAsync(card, profile);
                if (profile is not null && profile.Available && !string.IsNullOrWhiteSpace(profile.DisplayName))
                {
                    // The Steam name and avatar are carried into the database and the CF worker,
                    // so the card does not go back to the "Account …" placeholder after a reload.
                    bool nameDiffers = !string.Equals(card.Name, profile.DisplayName, StringComparison.Ordinal);
                    // An avatar counts as changed only when the profile actually has one, so a
                    // blank avatar URL never triggers a write. URLs are compared without regard to
                    // case, names with exact case.
                    bool avatarDiffers = !string.Equals(card.AvatarUrl, profile.AvatarUrl, StringComparison.OrdinalIgnoreCase)
                                         && !string.IsNullOrWhiteSpace(profile.AvatarUrl);
                    if (nameDiffers || avatarDiffers)
                    {
                        // Not awaited; with announce true the patch reports its own success or
                        // failure in StatusMessage.
                        _ = PersistProfilePatchAsync(card, profile.DisplayName, profile.AvatarUrl, profile.CustomUrl,
                            announce: true);
                    }
                }
            });
        }
    }

    /// <summary>
    /// First import step. It resolves the link, rejects a Steam id that is already saved, builds
    /// the lookup and stores it in Preview with its avatar. Each early exit sets a message and
    /// leaves Preview as it was.
    /// </summary>
    [RelayCommand]
    public async Task PreviewProfileAsync(string? inputUrl)
    {
        // A second call while busy returns silently, without touching StatusMessage.
        if (IsBusy) return;
        IsBusy = true;

        try
        {
            StatusMessage = Loc.Get("L10N_Main_Importing");

            // A non-null argument wins even when empty: PreviewProfileAsync("") does not fall back
            // to InputUrl and ends with the paste-profile-first message.
            var url = (inputUrl ?? InputUrl ?? string.Empty).Trim();
            if (string.IsNullOrWhiteSpace(url))
            {
                StatusMessage = Loc.Get("L10N_Main_PasteProfileFirst");
                return;
            }

            var resolved = await _csstats.ResolveAsync(url);
            if (!resolved.Success)
            {
                StatusMessage = resolved.Error ?? Loc.Get("L10N_Main_UnreadableLink");
                return;
            }

            // Duplicates are found by exact, case-sensitive comparison of SteamId64 with each
            // card's SteamId.
            if (Accounts.Any(a => string.Equals(a.SteamId, resolved.SteamId64, StringComparison.Ordinal)))
            {
                StatusMessage = Loc.Get("L10N_Main_AlreadySaved");
                return;
            }

            var lookup = await _csstats.BuildLookupAsync(resolved.SteamId64, resolved.NormalizedUrl);
            if (lookup.IsError)
            {
                StatusMessage = lookup.Error ?? Loc.Get("L10N_Main_UnparseableUrl");
                return;
            }

            Preview = lookup;
            HasPreview = true;

            PreviewAvatar = await LoadAvatarBitmapAsync(lookup.AvatarUrl);

            // A partial lookup shows its warning in the slot where the display name would go.
            StatusMessage = lookup.IsPartial
                ? Loc.Format("L10N_Main_ProfileFound", lookup.Warning)
                : Loc.Format("L10N_Main_ProfileFound", lookup.DisplayName);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("L10N_Main_ImportFailed", ex.Message);
        }
        finally
        {
            // Runs on every path, including the early returns, so the busy flag is never left on.
            IsBusy = false;
        }
    }

    /// <summary>
    /// Second import step. It returns null on every path, so callers read the outcome from Accounts
    /// and StatusMessage. The account is saved locally and shown as a card whether or not the cloud
    /// accepts it.
    /// </summary>
    [RelayCommand]
    public async Task<Account?> AddAccountAsync()
    {
        if (IsBusy) return null;
        IsBusy = true;
        try
        {
            StatusMessage = Loc.Get("L10N_Main_Importing");

            if (Preview is null)
            {
                // The flag is dropped so the nested PreviewProfileAsync is not rejected by its own
                // busy check, and set again afterwards because that call's finally clears it.
                IsBusy = false;
                await PreviewProfileAsync(InputUrl);
                IsBusy = true;
            }

            // The nested preview can fail and leave Preview null, or a stored lookup can carry an
            // error.
            if (Preview is null || Preview.IsError)
            {
                StatusMessage = Preview?.Error ?? Loc.Get("L10N_Main_ImportFailed");
                return null;
            }

            var lookup = Preview;

            // Checked again because Preview may have been built before a card with the same Steam
            // id was added.
            if (Accounts.Any(a => string.Equals(a.SteamId, lookup.SteamId64, StringComparison.Ordinal)))
            {
                StatusMessage = Loc.Get("L10N_Main_AlreadySaved");
                return null;
            }

            // When the display name is blank, a localized name built from the Steam id is sent,
            // and the same rule names the local row in both branches below.
            var added = await _apiService.AddAccountAsync(
                lookup.SteamId64,
                string.IsNullOrWhiteSpace(lookup.DisplayName) ? Loc.Format("L10N_Account_SteamAccount", lookup.SteamId64) : lookup.DisplayName,
                lookup.ProfileUrl,
                lookup.AvatarUrl);

            // Both branches insert the row and add an identical card; they differ only in the
            // status message. The else branch covers a null result as well as an unsuccessful one.
            if (added is { Success: true })
            {
                var accNew = new Account
                {
                    SteamId64 = lookup.SteamId64,
                    Name = string.IsNullOrWhiteSpace(lookup.DisplayName) ? Loc.Format("L10N_Account_SteamAccount", lookup.SteamId64) : lookup.DisplayName,
                    ProfileUrl = lookup.ProfileUrl,
                    AvatarUrl = lookup.AvatarUrl,
                };

                var newId = await _db.InsertAccountAsync(accNew);
                var card = new AccountCard
                {
                    DbId = newId,
                    SteamId = lookup.SteamId64,
                    ProfileUrl = lookup.ProfileUrl,
                    AvatarUrl = lookup.AvatarUrl,
                };
                card.SetName(accNew.Name);
                // The date uses the current culture's month abbreviation with the day written
                // without a leading zero.
                card.SafeUpdatedText = Loc.Format("L10N_Card_LastUpdateAt", DateTime.Now.ToString("d MMM yyyy"));
                // Called with the current time while the card has no ban yet, so the card shows
                // its no-ban state.
                card.RefreshFromBan(DateTime.Now);
                // The preview bitmap is reused, so the new card shows an image before
                // LoadAvatarAsync finishes.
                if (PreviewAvatar is not null)
                    card.Avatar = PreviewAvatar;
                await LoadAvatarAsync(card);
                Accounts.Add(card);
                InputUrl = string.Empty;

                StatusMessage = Loc.Format("L10N_Main_ImportedSaved", accNew.Name);
            }
            else
            {
                var acc = new Account
                {
                    SteamId64 = lookup.SteamId64,
                    Name = string.IsNullOrWhiteSpace(lookup.DisplayName) ? Loc.Format("L10N_Account_SteamAccount", lookup.SteamId64) : lookup.DisplayName,
                    ProfileUrl = lookup.ProfileUrl,
                    AvatarUrl = lookup.AvatarUrl,
                };

                var newId = await _db.InsertAccountAsync(acc);
                var card = new AccountCard
                {
                    DbId = newId,
                    SteamId = lookup.SteamId64,
                    ProfileUrl = lookup.ProfileUrl,
                    AvatarUrl = lookup.AvatarUrl,
                };
                card.SetName(acc.Name);
                card.SafeUpdatedText = Loc.Format("L10N_Card_LastUpdateAt", DateTime.Now.ToString("d MMM yyyy"));
                card.RefreshFromBan(DateTime.Now);
                if (PreviewAvatar is not null)
                    card.Avatar = PreviewAvatar;
                await LoadAvatarAsync(card);
                Accounts.Add(card);
                InputUrl = string.Empty;

                // A null cloud result gives the added-locally message; a failed result reports the
                // cloud error text instead.
                StatusMessage = added is not null && !added.Success
                    ? Loc.Format("L10N_Main_SaveToCfFailed", added.Error!)
                    : Loc.Format("L10N_Main_AddedLocally", acc.Name);
            }

            // Reached only after a card was added, so the next add starts from a fresh preview.
            Preview = null;
            HasPreview = false;
            PreviewAvatar = null;
    }
    catch (Exception ex)
    {
        // Set first; a successful local fallback below replaces it with the saved-locally message.
        StatusMessage = Loc.Format("L10N_Main_SaveFailed", ex.Message);

        try
        {
            // After an exception, the last preview is still written locally, unless it already
            // was, so the user keeps the account. Any second failure falls back to a plain error
            // message.
            if (Preview is not null && await _db.GetAccountBySteamIdAsync(Preview.SteamId64) is null)
            {
                // The fallback card gets no last-update text and no ban refresh, unlike the cards
                // built in the try block.
                var acc = new Account
                {
                    SteamId64 = Preview.SteamId64,
                    Name = string.IsNullOrWhiteSpace(Preview.DisplayName) ? Loc.Format("L10N_Account_SteamAccount", Preview.SteamId64) : Preview.DisplayName,
                    ProfileUrl = Preview.ProfileUrl,
                    AvatarUrl = Preview.AvatarUrl,
                };

                var localId = await _db.InsertAccountAsync(acc);
                var card = new AccountCard
                {
                    DbId = localId,
                    SteamId = acc.SteamId64,
                    ProfileUrl = acc.ProfileUrl,
                    AvatarUrl = acc.AvatarUrl,
                };
                card.SetName(acc.Name);
                await LoadAvatarAsync(card);
                Accounts.Add(card);
                StatusMessage = Loc.Get("L10N_Main_SavedLocalAfterFail");
            }
        }
        catch { StatusMessage = Loc.Get("L10N_Main_SaveFailed"); }
    }
    finally
    {
            IsBusy = false;
        }
        // Reached after every path that does not return earlier; no path returns an Account.
        return null;
    }

    /// <summary>
    /// The fixed-duration commands all go through ApplyBanAsync with a localized note as label: 24
    /// hours for level 1, 7 days for level 2, 31 days for level 3, 181 days for level 4 and 30 days
    /// for one month.
    /// </summary>
    [RelayCommand]
    public async Task AddLevel2BanAsync(AccountCard? card)
        => await ApplyBanAsync(card, TimeSpan.FromDays(7), Loc.Get("L10N_Main_Note7Day"));

    [RelayCommand]
    public async Task AddLevel1BanAsync(AccountCard? card)
        => await ApplyBanAsync(card, TimeSpan.FromHours(24), Loc.Get("L10N_Main_Note24Hour"));

    [RelayCommand]
    public async Task AddLevel3BanAsync(AccountCard? card)
        => await ApplyBanAsync(card, TimeSpan.FromDays(31), Loc.Get("L10N_Main_Note31Day"));

    [RelayCommand]
    public async Task AddLevel4BanAsync(AccountCard? card)
        => await ApplyBanAsync(card, TimeSpan.FromDays(181), Loc.Get("L10N_Main_Note181Day"));

    [RelayCommand]
    public async Task AddOneMonthBanAsync(AccountCard? card)
        => await ApplyBanAsync(card, TimeSpan.FromDays(30), Loc.Get("L10N_Main_Note30Day"));

    [RelayCommand]
    public async Task AddCustomBanAsync(AccountCard? card)
    {
        if (card is null) return;

        // InputBox blocks until the dialog closes and suggests 30; cancelling returns an empty
        // string.
        var input = Microsoft.VisualBasic.Interaction.InputBox(
            Loc.Get("L10N_Main_EnterDurationDays"),
            Loc.Get("L10N_Main_ManualBanCaption"),
            "30");
        // "0", "-3" or "abc" give the invalid-duration message, while an empty or blank answer
        // such as a cancel does nothing.
        if (int.TryParse(input, out var days) && days > 0)
            await ApplyBanAsync(card, TimeSpan.FromDays(days), Loc.Format("L10N_Main_NoteManualDays", days));
        else if (!string.IsNullOrWhiteSpace(input))
            StatusMessage = Loc.Get("L10N_Main_InvalidDuration");
    }

    [RelayCommand]
    public async Task AddCustomDurationBanAsync(CustomDurationInput? input)
    {
        if (input is null) return;
        // A null card inside the input is handled by ApplyBanAsync, which returns without a
        // message.
        await ApplyBanAsync(input.Card, input.Duration, Loc.Format("L10N_Main_NoteCustomDuration", AccountCard.FormatDuration(input.Duration)));
    }

    /// <summary>
    /// Records a ban that already runs, known by its end time and total length; the start is worked
    /// back from both. For example, an end 3 days from now with a 7-day duration gives a start 4
    /// days ago.
    /// </summary>
    [RelayCommand]
    public async Task AddExistingVacAsync(ExistingVacInput? input)
    {
        if (input is null) return;

        var card = input.Card;
        var end = input.EndAt;
        var start = end - input.Duration;
        var ban = new VacBan
        {
            AccountId = card.DbId,
            StartAt = start,
            EndAt = input.EndAt,
            Notes = Loc.Format("L10N_Main_ExistingVacNote", AccountCard.ComputeLevel(input.Duration), input.RemainingText),
        };

        try
        {
            await _db.InsertBanAsync(ban);
            card.BanStartAt = start;
            card.BanEndAt = input.EndAt;
            card.AddHistoryEntry(start, input.EndAt, AccountCard.ComputeLevel(input.Duration), ban.Notes);
            card.RefreshFromBan(DateTime.Now);

            // The cloud is called after the local row and card are updated, so a cloud failure
            // shows the set-VAC-failed message while the local ban stays.
            await _apiService.AddBanAsync(card.SteamId, card.DbId, start, input.EndAt, ban.Notes);
            StatusMessage = Loc.Format("L10N_Main_ExistingApplied", AccountCard.ComputeLevel(input.Duration), card.Name);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("L10N_Main_SetVacFailed", ex.Message);
        }
    }

    [RelayCommand]
    public void CopySteamId(AccountCard? card)
    {
        if (card is null || string.IsNullOrWhiteSpace(card.SteamId)) return;
        try
        {
            // Clipboard access can throw, for example when another process holds the clipboard.
            Clipboard.SetText(card.SteamId);
            StatusMessage = Loc.Format("L10N_Main_SteamIdCopied", card.Name);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("L10N_Main_CopyIdFailed", ex.Message);
        }
    }

    [RelayCommand]
    public async Task ResetTimerAsync(AccountCard? card)
    {
        // Only a ban that ends in the future can be restarted.
        if (card is null || card.BanEndAt is null || card.BanEndAt <= DateTime.Now)
        {
            StatusMessage = Loc.Get("L10N_Main_NoBanToRestart");
            return;
        }

        // A card without a start time is treated as a 24-hour ban: an end at 18:00 gives a start
        // at 18:00 the day before and a 24-hour duration.
        var oldStart = card.BanStartAt ?? card.BanEndAt.Value.AddHours(-24);
        var oldEnd = card.BanEndAt.Value;
        var duration = oldEnd - oldStart;

        if (ConfirmActionsEnabled)
        {
            var confirmRestart = MessageBox.Show(
                Loc.Format("L10N_Main_RestartPrompt", card.Name, AccountCard.FormatDuration(duration)),
                Loc.Get("L10N_Detail_RestartTimer"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmRestart != MessageBoxResult.Yes) return;
        }

        var bans = await _db.GetBansForAccountAsync(card.DbId);
        // The stored row is found by an EndAt exactly equal to the card's end; if no row matches
        // to the tick, the not-found message is shown.
        var activeBan = bans.FirstOrDefault(b => b.EndAt == card.BanEndAt);
        if (activeBan is null)
        {
            StatusMessage = Loc.Get("L10N_Main_BanNotFoundRestart");
            return;
        }

        // The same length restarts from now: a 7-day ban with 2 days left gets a new end 7 days
        // from now.
        var newStart = DateTime.Now;
        var newEnd = newStart.Add(duration);

        activeBan.StartAt = newStart;
        activeBan.EndAt = newEnd;
        // Only the local row and the card are changed here; no cloud call follows.
        await _db.UpdateBanAsync(activeBan);

        card.BanStartAt = newStart;
        card.BanEndAt = newEnd;
        // The history entry is found by the old start and end, so these must be read before the
        // card's times are overwritten.
        card.UpdateHistoryEntry(oldStart, oldEnd, newStart, newEnd);
        card.RefreshFromBan(DateTime.Now);

        StatusMessage = Loc.Format("L10N_Main_TimerRestarted", card.Name, newEnd.ToString("dd MMM yyyy"));
    }

    [RelayCommand]
    public async Task RemoveActiveBanAsync(AccountCard? card)
    {
        if (card is null || card.BanEndAt is null || card.BanEndAt <= DateTime.Now)
        {
            StatusMessage = Loc.Get("L10N_Main_NoBanToRemove");
            return;
        }

        if (ConfirmActionsEnabled)
        {
            var confirmRemove = MessageBox.Show(
                Loc.Format("L10N_Main_RemovePrompt", card.Name),
                Loc.Get("L10N_Main_RemoveActiveBan"), MessageBoxButton.YesNo, MessageBoxImage.Question);
            if (confirmRemove != MessageBoxResult.Yes) return;
        }

        // As in the restart command, the row is found by its exact end time.
        var bans = await _db.GetBansForAccountAsync(card.DbId);
        var row = bans.FirstOrDefault(b => b.EndAt == card.BanEndAt);
        if (row is null)
        {
            StatusMessage = Loc.Get("L10N_Main_BanNotFoundRemove");
            return;
        }

        // Local delete and card update come before the cloud lookup, so a cloud error leaves the
        // local removal done and escapes this method.
        await _db.DeleteBanAsync(row.Id);
        card.RemoveHistoryEntry(row.StartAt, row.EndAt);
        card.BanStartAt = null;
        card.BanEndAt = null;
        card.RefreshFromBan(DateTime.Now);

        // The cloud keeps its own ids, so its copy is found by the same start and end, compared as
        // instants: the local row holds local time, the cloud may answer in UTC.
        var cloudBan = (await _apiService.GetBansAsync(card.SteamId))?.Bans.FirstOrDefault(b =>
            b.StartAt.ToUniversalTime() == row.StartAt.ToUniversalTime() && b.EndAt.ToUniversalTime() == row.EndAt.ToUniversalTime());
        // With no matching cloud copy only the local ban is removed, and the removed message is
        // still shown.
        if (cloudBan is not null)
            await _apiService.DeleteBanAsync(cloudBan.Id);
        StatusMessage = Loc.Format("L10N_Main_BanRemoved", card.Name);
    }

    /// <summary>
    /// Deletes every ban of the card, first locally and then one cloud ban at a time. A failure
    /// partway through keeps the local clear and shows the clear-failed message, with any cloud
    /// bans not yet deleted left in place.
    /// </summary>
    [RelayCommand]
    public async Task ClearHistoryAsync(AccountCard? card)
    {
        if (card is null) return;

        if (ConfirmActionsEnabled)
        {
            var confirmClear = MessageBox.Show(
                Loc.Format("L10N_Main_ClearAllPrompt", card.Name),
                Loc.Get("L10N_Detail_ClearHistory"), MessageBoxButton.YesNo, MessageBoxImage.Warning);
            if (confirmClear != MessageBoxResult.Yes) return;
        }

        try
        {
            await _db.ClearBansForAccountAsync(card.DbId);
            card.BanHistory.Clear();
            card.BanStartAt = null;
            card.BanEndAt = null;
            card.RefreshFromBan(DateTime.Now);

            // A null cloud response counts as an empty list.
            foreach (var cloudBan in (await _apiService.GetBansAsync(card.SteamId))?.Bans ?? [])
                await _apiService.DeleteBanAsync(cloudBan.Id);
            StatusMessage = Loc.Format("L10N_Main_HistoryCleared", card.Name);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("L10N_Main_ClearFailed", ex.Message);
        }
    }

    /// <summary>
    /// Starts a ban of the given length at the current local time and records its level from the
    /// duration. Every caller in this class keeps useApi at true, so the ban is also posted to the
    /// cloud.
    /// </summary>
    private async Task ApplyBanAsync(AccountCard? card, TimeSpan duration, string label, bool useApi = true)
    {
        if (card is null) return;

        var start = DateTime.Now;
        var end = start.Add(duration);

        var ban = new VacBan
        {
            AccountId = card.DbId,
            StartAt = start,
            EndAt = end,
            Notes = label,
        };

        try
        {
            // If the insert throws, the card is left untouched and only the failure message
            // changes.
            await _db.InsertBanAsync(ban);
            card.BanStartAt = start;
            card.BanEndAt = end;
            card.AddHistoryEntry(start, end, AccountCard.ComputeLevel(duration), label);
            card.RefreshFromBan(DateTime.Now);

            if (useApi)
                await _apiService.AddBanAsync(card.SteamId, card.DbId, start, end, label);
            StatusMessage = Loc.Format("L10N_Main_LabelApplied", label, card.Name);
        }
        catch (Exception ex)
        {
            StatusMessage = Loc.Format("L10N_Main_SetBanFailed", ex.Message);
        }
    }

    /// <summary>Public VAC/ban status: a lazy background backfill for accounts already saved.</summary>
    public async Task EnsureCommunityProfileAsync(AccountCard card)
    {
        // A null card or blank Steam id is ignored before the pending set is touched.
        if (card is null || string.IsNullOrWhiteSpace(card.SteamId)) return;
        // When Add reports the Steam id as already present, a load for that account is already
        // running and this call returns. The finally below removes the id so a later call can load
        // again.
        if (!_communityProfilePending.Add(card.SteamId)) return;
        try { await LoadCommunityProfileCoreAsync(card, force: false); }
        finally { _communityProfilePending.Remove(card.SteamId); }
    }

    /// <summary>"Refresh account": a manual, forced update of the nickname, avatar, VAC and ban status from Steam.</summary>
    public async Task RefreshAccountProfileAsync(AccountCard card)
    {
        if (card is null) return;
        // Forced, so the core method may rewrite name and avatar and always sets a status message.
        await LoadCommunityProfileCoreAsync(card, force: true);
    }

    /// <summary>
    /// Shared by lazy and forced loads. The card is marked as loading, the local Steam persona name
    /// and the community profile are fetched at the same time, and the results are applied on the
    /// UI thread. Only a forced load sets status messages, apart from those the patch sets itself.
    /// </summary>
    private async Task LoadCommunityProfileCoreAsync(AccountCard card, bool force)
    {
        if (AppHost.GetService(typeof(SteamCommunityProfileService)) is not SteamCommunityProfileService service)
        {
            // Without the service the card still gets a null profile, so it does not stay in its
            // loading state.
            await RunOnDispatcherAsync(() => card.ApplyCommunityProfile(null));
            return;
        }

        await RunOnDispatcherAsync(card.BeginCommunityProfileLoad);

        // The name comes from the local Steam client; the Steam profile adds to it (nickname, avatar, bans).
        var importer = Resolve<SteamLocalSessionImporter>();
        // With no importer registered, the task yields a null persona name.
        var personaTask = Task.Run(() => importer?.ResolvePersonaName(card.SteamId));

        SteamCommunityProfile? profile;
        try { profile = await Task.Run(() => service.FetchAsync(card.SteamId)); }
        catch { profile = null; }

        var persona = await personaTask;

        await Application.Current.Dispatcher.InvokeAsync(() =>
        {
            card.ApplyCommunityProfile(profile);
            PersistPublicBansAsync(card, profile);

            // Name from Steam: the live profile comes first, otherwise the local client's cache.
            var fromProfile = ImportIdentity.NameFromProfile(profile?.DisplayName, card.SteamId);
            bool renamed = false;
            // Only a placeholder name is replaced automatically; a real name stays until a forced
            // refresh.
            if (ImportIdentity.IsPlaceholder(card.Name, card.SteamId))
            {
                var better = ImportIdentity.BetterName(fromProfile, persona, card.SteamId);
                if (!ImportIdentity.IsPlaceholder(better, card.SteamId))
                {
                    card.SetName(better);
                    renamed = true;
                    // Runs in the background without a status message, because a lazy load should
                    // stay quiet.
                    _ = PersistProfilePatchAsync(card, better, profile?.AvatarUrl, profile?.CustomUrl, announce: false);
                }
            }

            // Manual refresh: always pulls the current nickname and avatar from the profile and writes them to the database and CF.
            if (force && profile is not null && profile.Available && fromProfile is not null)
            {
                // A rename just made counts as a difference, so the forced path still announces
                // the update.
                bool nameDiffers = renamed || !string.Equals(card.Name, fromProfile, StringComparison.Ordinal);
                bool avatarDiffers = !string.Equals(card.AvatarUrl, profile.AvatarUrl, StringComparison.OrdinalIgnoreCase)
                                     && !string.IsNullOrWhiteSpace(profile.AvatarUrl);
                if (nameDiffers || avatarDiffers)
                {
                    StatusMessage = Loc.Get("L10N_Main_ProfileUpdating");
                    _ = PersistProfilePatchAsync(card, fromProfile, profile.AvatarUrl, profile.CustomUrl, announce: true);
                }
                else
                    StatusMessage = Loc.Get("L10N_Main_ProfileUpToDate");
            }
            else if (force && !renamed)
                StatusMessage = Loc.Get("L10N_Main_ProfileRefreshFailed");
        });
    }

    /// <summary>
    /// The public community profile, or null when the fetch fails or there is no profile service.
    /// </summary>
    private async Task<SteamCommunityProfile?> FetchPublicProfileAsync(string steamId)
    {
        if (AppHost.GetService(typeof(SteamCommunityProfileService)) is not SteamCommunityProfileService service)
            return null;
        // Any exception from the fetch becomes null, the same result as a missing service.
        try { return await Task.Run(() => service.FetchAsync(steamId)).ConfigureAwait(false); }
        catch { return null; }
    }

    /// <summary>
    /// Stores the public VAC and game ban counts of a fetched profile by the card's own rule: a
    /// VAC-banned flag counts as one ban, and the counts are kept only when the profile says they
    /// were checked or a VAC ban shows anyway. A missing or unavailable profile changes nothing.
    /// </summary>
    private async Task PersistPublicBansAsync(AccountCard card, SteamCommunityProfile? profile)
    {
        if (profile is null || !profile.Available) return;
        // The flag raises the count to at least one: a count of 0 with VacBanned set stores 1,
        // while a count of 2 stays 2.
        var vac = Math.Max(profile.PublicVacBanCount, profile.VacBanned ? 1 : 0);
        // An unchecked profile without a VAC ban is skipped, so an unknown state is not stored as
        // zero bans.
        if (!profile.PublicBansChecked && vac == 0) return;
        try
        {
            // A missing game-ban count is stored as 0, with a UTC time of the check.
            await _db.UpdateAccountPublicBansAsync(card.SteamId, vac, profile.PublicGameBanCount ?? 0, DateTime.UtcNow);
        }
        catch (Exception ex)
        {
            SteamLog.Write("PublicBans", $"Could not save public bans of {card.SteamId}: {ex.Message}");
        }
    }

    /// <summary>
    /// Updates the card's name, avatar URL, profile URL and bitmap, then writes them to the
    /// database and the cloud. Any exception is swallowed, and it shows the refresh-failed message
    /// only when announce is set.
    /// </summary>
    private async Task PersistProfilePatchAsync(AccountCard card, string displayName, string? avatarUrl, string? customUrl,
        bool announce = true)
    {
        try
        {
            var fromProfile = ImportIdentity.NameFromProfile(displayName, card.SteamId);
            if (fromProfile is not null)
            {
                // BetterName chooses between the profile name and the current one, and the card is
                // renamed only when that choice differs.
                var better = ImportIdentity.BetterName(fromProfile, card.Name, card.SteamId);
                if (!string.Equals(better, card.Name, StringComparison.Ordinal))
                    card.SetName(better);
            }
            if (!string.IsNullOrWhiteSpace(avatarUrl)) card.AvatarUrl = avatarUrl;
            // A custom URL of "0" is ignored, like a blank one; otherwise the profile URL becomes
            // the community /id/ address with that custom name appended.
            if (!string.IsNullOrWhiteSpace(customUrl) && customUrl != "0") card.ProfileUrl = $"https://steamcommunity.com/id/{customUrl}";

            var bmp = await LoadAvatarBitmapAsync(avatarUrl);
            if (bmp is not null) card.Avatar = bmp; // the avatar is loaded right here, so no empty rectangle pops up on the next tick

            // Cards without a positive database id skip the local write, but the cloud still
            // receives the patch.
            if (card.DbId > 0)
            {
                var acc = new Account
                {
                    Id = card.DbId,
                    SteamId64 = card.SteamId,
                    Name = card.Name,
                    ProfileUrl = card.ProfileUrl,
                    AvatarUrl = card.AvatarUrl,
                };
                await _db.UpdateAccountProfileAsync(acc);
            }
            // The add call used at import sends the card's current values to the cloud.
            await _apiService.AddAccountAsync(card.SteamId, card.Name, card.ProfileUrl, card.AvatarUrl);

            if (announce)
                StatusMessage = Loc.Format("L10N_Main_ProfileUpdated", card.Name);
        }
        catch
        {
            /* best-effort, the UI is not brought down */
            if (announce) StatusMessage = Loc.Get("L10N_Main_ProfileRefreshFailed");
        }
    }
}
