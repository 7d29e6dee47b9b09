/*
 * Turns stored account records and fetched community profiles into the text, brushes and flags an
 * account card shows. ApplySteamState is the main entry: it stores the account, derives the link
 * status, and fills rank, record, region, Prime, ban and last-check values through the private
 * Apply* and *For helpers. Community data comes in two steps: BeginCommunityProfileLoad marks
 * loading, then ApplyCommunityProfile fills presence, bans, trade and visibility, or resets them
 * when no profile is available. Both paths end in UpdateSteamStatusBadge, which reads the shared
 * SteamLinkState and _communityOnlineState, so the badge reflects whichever source changed last.
 * Nickname, trust, colour, tags and group are set separately through SetOrganizationState,
 * SetTagState and SetGroupState.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.ComponentModel;
using System.Globalization;
using System.Linq;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using CommunityToolkit.Mvvm.ComponentModel;
using CS2Monitor.Data.Models;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;

namespace CS2Monitor.ViewModels
{
    public partial class AccountCard : ObservableObject
    {
            // The Set* methods update the button TEXT as well as the flag, so the
            // refresh stays right even when the command is never called.
            public void SetSavedLoginState(bool saved)
            {
                SteamLoginSaved = saved;
                SteamSavedLoginButtonText = Localization.Loc.Get(saved ? "L10N_Btn_ForgetLogin" : "L10N_Btn_SaveLogin");
            }

            /// <summary>
            /// Stores whether switching is supported and why not; the status text is cleared only
            /// when it is unsupported, so a supported account keeps its current status text.
            /// </summary>
            public void SetSteamSwitchState(bool supported, string unavailableReason)
            {
                SteamSwitchSupported = supported;
                SteamSwitchUnavailableReason = unavailableReason;
                if (!supported)
                    SteamSwitchStatusText = string.Empty;
            }

        public bool NicknameVisible => !string.IsNullOrWhiteSpace(NicknameText);
        /// <summary>
        /// Builds the picker text from the nickname, falling back to Name, plus the last five
        /// characters of SteamId. For example, nickname "Main" and SteamId "76561198000012345" give
        /// "Main  ·  12345". An id shorter than five characters is used whole, and a null or blank
        /// id leaves just the name.
        /// </summary>
        public string Cs2PickerLabel
        {
            get
            {
                var nick = string.IsNullOrWhiteSpace(NicknameText) ? Name : NicknameText;
                if (string.IsNullOrWhiteSpace(nick)) nick = Name;
                var id = SteamId ?? string.Empty;
                var tail = id.Length >= 5 ? id[^5..] : id;
                return string.IsNullOrWhiteSpace(tail) ? nick : $"{nick}  ·  {tail}";
            }
        }
        public string PickerLabel => Cs2PickerLabel;
        /// <summary>
        /// Returns the picker label, so a list control that shows this object through ToString
        /// displays the same text as the picker.
        /// </summary>
        public override string ToString() => PickerLabel;

        /// <summary>
        /// Leaves the input alone when the user has edited it and it is not blank. Otherwise it
        /// resets both the seed and the input to Name, or to an empty string when Name is null.
        /// </summary>
        public void SeedPersonaNameInput()
        {
            if (_personaNameInputEdited && !string.IsNullOrWhiteSpace(PersonaNameInput))
                return;
            _personaNameSeed = Name ?? string.Empty;
            PersonaNameInput = _personaNameSeed;
        }
        public bool HasTags => !string.IsNullOrWhiteSpace(TagsText);

        /// <summary>
        /// A null code becomes empty and clears the countdown. Otherwise the seconds are shown with
        /// an "s" suffix, and the brush turns to the warning colour at five seconds or less: 7
        /// gives "7s" muted, 5 gives "5s" warning.
        /// </summary>
        public void UpdateSteamGuardClock(string code, int secondsRemaining)
        {
            SteamGuardCode = code ?? string.Empty;
            if (string.IsNullOrEmpty(SteamGuardCode))
            {
                SteamGuardTimeLeftText = string.Empty;
                SteamGuardTimeLeftBrush = MutedBrush;
                return;
            }

            SteamGuardTimeLeftText = $"{secondsRemaining}s";
            SteamGuardTimeLeftBrush = secondsRemaining <= 5 ? WarningBrush : MutedBrush;
        }

        /// <summary>
        /// Clears and refills the existing collection instead of assigning a new one, then sets
        /// HasSteamConfirmations from the final count, so an empty sequence leaves the flag false.
        /// </summary>
        public void SetSteamConfirmations(IEnumerable<SteamConfirmation> items)
        {
            SteamConfirmations.Clear();
            foreach (var item in items)
                SteamConfirmations.Add(item);
            HasSteamConfirmations = SteamConfirmations.Count > 0;
        }

        /// <summary>
        /// Copies the organization fields from the account, turning null strings into empty ones.
        /// Trust level, label and brush are set together from the same enum value.
        /// </summary>
        public void SetOrganizationState(Account account)
        {
            NicknameText = account.Nickname ?? string.Empty;
            NoteText = account.Notes ?? string.Empty;
            TrustLevel = account.TrustLevel;
            TrustLabel = DescribeTrust(account.TrustLevel);
            TrustBrush = TrustBrushFor(account.TrustLevel);
            DisplayColorHex = account.Color ?? string.Empty;
            HasColorTag = !string.IsNullOrWhiteSpace(account.Color);
            ColorBrush = ParseColor(account.Color);
            IsFavorite = account.IsFavorite;
            // The favourite glyph is chosen from the same flag as IsFavorite, so the two always
            // agree after this call.
            FavoriteGlyph = account.IsFavorite ? FavoriteOnGlyph : FavoriteOffGlyph;
            HasSteamGuard = account.HasSteamGuard;
            GroupNameText = account.Group ?? string.Empty;
            GroupEditorText = GroupNameText;
            // Tags go through TagRules.Parse and then Join, so both the display text and the
            // editor start from the same normalized form.
            TagsText = TagRules.Join(TagRules.Parse(account.Tags));
            TagEditorText = TagsText;
            // Raises a change notification for GroupNameText explicitly, in addition to whatever
            // its setter raises.
            OnPropertyChanged(nameof(GroupNameText));
            CreatedAtUtc = account.CreatedAt;
            LastUsedUtc = account.LastUsed;
        }

        public void SetTagState(IEnumerable<string> tags)
        {
            // Joins the given tags with TagRules and copies the result into the editor text, so
            // both show the same string.
            TagsText = TagRules.Join(tags);
            TagEditorText = TagsText;
        }

        /// <summary>
        /// Updates the displayed group (name + colour) from an <see cref="AccountGroupRow"/>.
        /// Null = no group: only the colour is cleared.
        /// </summary>
        public void SetGroupState(AccountGroupRow group)
        {
            GroupColorHex = group?.Color ?? string.Empty;
            if (group is null)
                return;
            // Sets the editor text to the same name, so editing starts from the group that is
            // currently shown.
            GroupNameText = group.Name;
            GroupEditorText = group.Name;
            OnPropertyChanged(nameof(GroupNameText));
        }


        /// <summary>
        /// Any level other than Green, Yellow or Red, including values outside the enum, gets the
        /// "none" label.
        /// </summary>
        private static string DescribeTrust(TrustLevel level) => level switch
        {
            TrustLevel.Green => Localization.Loc.Get("L10N_Trust_Safe"),
            TrustLevel.Yellow => Localization.Loc.Get("L10N_Trust_Caution"),
            TrustLevel.Red => Localization.Loc.Get("L10N_Trust_Risky"),
            _ => Localization.Loc.Get("L10N_Trust_None")
        };

        /// <summary>
        /// Uses the same fallback as DescribeTrust, so label and brush stay paired for every level.
        /// </summary>
        private static SolidColorBrush TrustBrushFor(TrustLevel level) => level switch
        {
            TrustLevel.Green => TrustGreenBrush,
            TrustLevel.Yellow => TrustYellowBrush,
            TrustLevel.Red => TrustRedBrush,
            _ => TrustNoneBrush
        };

        /// <summary>
        /// Accepts any string WPF's ColorConverter understands, such as "#FF8800" or a named
        /// colour. Blank input or a string that fails conversion gives NoColorBrush.
        /// </summary>
        private static SolidColorBrush ParseColor(string? hex)
        {
            if (string.IsNullOrWhiteSpace(hex))
                return NoColorBrush;

            try
            {
                var brush = new SolidColorBrush((Color)ColorConverter.ConvertFromString(hex));
                // Freezing makes the brush immutable, so it can be shared and used from other
                // threads.
                brush.Freeze();
                return brush;
            }
            catch
            {
                return NoColorBrush;
            }
        }

        /// <summary>
        /// The checks run in a fixed order. A disconnected account is Offline even when
        /// AuthenticationRequired is set, and the flag wins over the status string. The string
        /// comparison is ordinal and case-sensitive, so only exactly "AuthenticationRequired" maps
        /// to LoginExpired.
        /// </summary>
        public static SteamLinkStatus DeriveSteamLinkState(Account account)
        {
            if (!account.IsConnected)
                return SteamLinkStatus.Offline;

            if (account.AuthenticationRequired)
                return SteamLinkStatus.ReconnectRequired;

            return string.Equals(account.LastCheckStatus, "AuthenticationRequired", StringComparison.Ordinal)
                ? SteamLinkStatus.LoginExpired
                : SteamLinkStatus.Connected;
        }

        /// <summary>
        /// True only for Connected; Offline, ReconnectRequired and LoginExpired all count as not
        /// usable.
        /// </summary>
        public bool IsSteamUsable => SteamLinkState == SteamLinkStatus.Connected;

        public bool NeedsSteamLogin => SteamLinkState is SteamLinkStatus.ReconnectRequired or SteamLinkStatus.LoginExpired;

        /// <summary>
        /// Sets text, main brush and soft brush as one unit for each state. Offline and any other
        /// state fall to the default branch, which uses the community presence: a positive
        /// _communityOnlineState shows Online even without an app session.
        /// </summary>
        private void UpdateSteamStatusBadge()
        {
            switch (SteamLinkState)
            {
                case SteamLinkStatus.ReconnectRequired:
                    SteamStatusText = Localization.Loc.Get("L10N_Card_ReconnectRequired");
                    SteamStatusBrush = WarningBrush;
                    SteamStatusSoftBrush = WarningSoftBrush;
                    break;
                case SteamLinkStatus.LoginExpired:
                    SteamStatusText = Localization.Loc.Get("L10N_Card_SteamLoginExpired");
                    SteamStatusBrush = WarningBrush;
                    SteamStatusSoftBrush = WarningSoftBrush;
                    break;
                case SteamLinkStatus.Connected:
                    SteamStatusText = Localization.Loc.Get("L10N_Card_SteamConnected");
                    SteamStatusBrush = SuccessBrush;
                    SteamStatusSoftBrush = SuccessSoftBrush;
                    break;
                default:
                    if (_communityOnlineState > 0)
                    {
                        SteamStatusText = Localization.Loc.Get("L10N_Card_Online");
                        SteamStatusBrush = SuccessBrush;
                        SteamStatusSoftBrush = SuccessSoftBrush;
                    }
                    else
                    {
                        SteamStatusText = Localization.Loc.Get("L10N_Card_Offline");
                        SteamStatusBrush = MutedBrush;
                        SteamStatusSoftBrush = MutedSoftBrush;
                    }
                    break;
            }
        }

        /// <summary>
        /// Keeps the account in _lastSteamAccount and rebuilds every Steam field from it. nowUtc is
        /// passed to the helpers that compare against expiry times.
        /// </summary>
        public void ApplySteamState(Account account, DateTime nowUtc)
        {
            _lastSteamAccount = account;
            IsSteamConnected = account.IsConnected;
            // Authentication is counted as required only while connected, matching the order used
            // by DeriveSteamLinkState.
            IsSteamAuthRequired = account.IsConnected && account.AuthenticationRequired;
            SteamHasSession = account.IsConnected;

            SteamBreakdownVisible = true;
            _appConnected = account.IsConnected;
            _appAuthRequired = account.IsConnected && account.AuthenticationRequired;
            SteamLinkState = DeriveSteamLinkState(account);
            // Refresh is allowed for Connected and ReconnectRequired, but not for LoginExpired or
            // Offline.
            SteamRefreshEnabled = SteamLinkState is SteamLinkStatus.Connected or SteamLinkStatus.ReconnectRequired;
            SteamConnectButtonText = account.IsConnected ? Localization.Loc.Get("L10N_Card_ReconnectSteam") : Localization.Loc.Get("L10N_Card_ConnectSteam");
            SteamLoginShortText = account.IsConnected ? "Reconnect" : "Login";
            // Runs after SteamLinkState is assigned, because the badge is derived from it.
            UpdateSteamStatusBadge();
            _skillGroupExpired = account.SkillGroupExpired;
            _wingmanSkillGroupExpired = account.WingmanSkillGroupExpired;
            // The expiry flags are copied into both the Steam and Dashboard properties, so both
            // views show the same expiry.
            SteamCompExpired = _skillGroupExpired;
            SteamWingmanExpired = _wingmanSkillGroupExpired;
            DashboardCompExpired = _skillGroupExpired;
            DashboardWingmanExpired = _wingmanSkillGroupExpired;

            // A null cooldown level gives empty text, and a null Acknowledged counts as false.
            SteamCooldownLevelText = account.CooldownLevel is int level ? Localization.Loc.Format("L10N_Card_LevelN", level) : string.Empty;
            SteamCooldownAcknowledged = account.Acknowledged ?? false;

            SetPremierRecord(account.PremierWins, account.PremierTies, account.PremierLosses);
            SteamWingmanText = FormatWtl(account.WingmanWins, account.WingmanTies, account.WingmanLosses, "Wingman");
            // Each null count shows as an em dash. Numbers use invariant culture, so they are
            // never formatted by locale.
            SteamWingmanWinsText = account.WingmanWins?.ToString(CultureInfo.InvariantCulture) ?? "—";
            SteamWingmanTiesText = account.WingmanTies?.ToString(CultureInfo.InvariantCulture) ?? "—";
            SteamWingmanLossesText = account.WingmanLosses?.ToString(CultureInfo.InvariantCulture) ?? "—";

            // Rank details are shown only when connected and at least one rank string or
            // Premier/Wingman record value is present. A value of zero still counts, while
            // competitive counts are not checked here.
            SteamRankVisible = account.IsConnected && (!string.IsNullOrWhiteSpace(account.SkillGroup) || !string.IsNullOrWhiteSpace(account.WingmanSkillGroup) ||
                account.PremierWins is not null || account.PremierTies is not null || account.PremierLosses is not null ||
                account.WingmanWins is not null || account.WingmanTies is not null || account.WingmanLosses is not null);

            // Builds the combined rank text. An expired group shows the last-known label, falling
            // back to the current group. Example: competitive "12" and wingman "5", neither
            // expired, give "12 · " followed by the wingman-formatted "5".
            var skillParts = new List<string>();
            if (_skillGroupExpired)
                skillParts.Add(LastKnownRankLabel(account.LastKnownSkillGroup ?? account.SkillGroup));
            else if (!string.IsNullOrWhiteSpace(account.SkillGroup))
                skillParts.Add(account.SkillGroup!);
            if (_wingmanSkillGroupExpired)
                skillParts.Add(LastKnownRankLabel(account.LastKnownWingmanSkillGroup ?? account.WingmanSkillGroup));
            else if (!string.IsNullOrWhiteSpace(account.WingmanSkillGroup))
                skillParts.Add(Localization.Loc.Format("L10N_Card_WingmanOf", account.WingmanSkillGroup!));
            SteamSkillText = string.Join(" · ", skillParts);
            SetRankInfo(account.SkillGroup, account.IsConnected, account.LastKnownSkillGroup);

            ApplyCompetitiveMapDetail(account, nowUtc);
            ApplyCompetitiveStatus(account, nowUtc);
            ApplyRegions(account);
            ApplyPrimeState(account);

            // With a last successful check, a failed latest check labels the time "last successful
            // check" instead of "last check". Without one, the text says never checked when
            // connected, or not connected otherwise.
            var lastCheckFailed = account.LastCheckStatus is "CheckFailed" or "AuthenticationRequired";
            SteamLastCheckText = account.LastSuccessfulCheck is DateTime lastCheck
                ? Localization.Loc.Format(lastCheckFailed ? "L10N_Card_LastSuccessfulCheck" : "L10N_Card_LastCheck", lastCheck.ToLocalTime().ToString("ddd dd MMM HH:mm"))
                : account.IsConnected ? Localization.Loc.Get("L10N_Card_NeverChecked") : Localization.Loc.Get("L10N_Card_NotConnectedToSteam");
            // The error text is shown only when the last check failed, and a null error becomes
            // empty.
            SteamLastCheckErrorText = lastCheckFailed ? account.LastCheckError ?? string.Empty : string.Empty;
            // The update date falls back from LastSuccessfulCheck to UpdatedAt to CreatedAt.
            var updatedAt = account.LastSuccessfulCheck ?? account.UpdatedAt ?? account.CreatedAt;
            SafeUpdatedText = Localization.Loc.Format("L10N_Card_LastUpdateAt", updatedAt.ToLocalTime().ToString("d MMM yyyy"));
            ApplyCs2Level(account);
            ApplyOwnedGames(account);

            _steamCooldownExpiration = account.CooldownExpirationUtc;
            _steamCooldownLevel = account.CooldownLevel;
            // The stored public ban values are replaced only when the account carries at least one
            // of them. Otherwise the earlier values, for example those set from a community
            // profile, are kept. Negative counts are clamped to zero.
            if (account.PublicVacBanCount is not null
                || account.PublicGameBanCount is not null
                || account.PublicBanCheckedAt is not null)
            {
                _publicVacBanCount = Math.Max(0, account.PublicVacBanCount ?? 0);
                _publicGameBanCount = Math.Max(0, account.PublicGameBanCount ?? 0);
                _publicBanCheckedAt = account.PublicBanCheckedAt;
            }
            RefreshFromBan(DateTime.Now);
            RefreshSteamClock(nowUtc);

            // Each icon's visibility comes from the out flag, so the flag is true only when an
            // image was actually returned.
            SteamSkillIcon = RankIconFor(account.SkillGroup, account.IsConnected, out var hasRank);
            SteamSkillIconVisible = hasRank;
            SteamWingmanIcon = WingmanIconFor(account.WingmanSkillGroup, account.IsConnected, out var hasWingman);
            SteamWingmanIconVisible = hasWingman;
            // An expired Wingman group shows its last-known label, and its level shows "—" instead
            // of a number.
            SteamWingmanRankText = _wingmanSkillGroupExpired
                ? LastKnownRankLabel(account.LastKnownWingmanSkillGroup ?? account.WingmanSkillGroup)
                : RankNameFor(account.WingmanSkillGroup, account.IsConnected);
            SteamWingmanLevelText = _wingmanSkillGroupExpired ? "—" : WingmanLevelFor(account.WingmanSkillGroup, account.IsConnected);
            ApplyWingmanStatus(account, nowUtc);
            SteamPremierIcon = PremierMark;
            // The Premier mark is shown under the same condition as the other rank details.
            SteamPremierIconVisible = SteamRankVisible;
            ApplyPremierRating(account, nowUtc);
            SteamAccountNameText = string.IsNullOrWhiteSpace(account.SteamAccountName) ? "—" : account.SteamAccountName!;
            // Trimmed for use as a login name; it is empty when no account name is stored, while
            // the display text above shows "—".
            SteamLoginName = (account.SteamAccountName ?? string.Empty).Trim();
            SteamCompetitiveWinsText = account.CompetitiveWins?.ToString(CultureInfo.InvariantCulture) ?? "—";
            SteamCompetitiveTiesText = account.CompetitiveTies?.ToString(CultureInfo.InvariantCulture) ?? "—";
            SteamCompetitiveLossesText = account.CompetitiveLosses?.ToString(CultureInfo.InvariantCulture) ?? "—";
            // Runs last, after all the fields above have been assigned from this account.
            RefreshDashboardRankSummary(account);
        }

        /// <summary>
        /// Fills the per-mode region texts. When all non-empty regions are equal, ignoring case, a
        /// single value is shown. Example: Premier "EU", Wingman "eu", Competitive "NA" give two
        /// distinct values, so the result is "Premier: EU · Wingman: eu · Competitive: NA"; all
        /// "EU" gives just "EU".
        /// </summary>
        private void ApplyRegions(Account account)
        {
            SteamCompRegionText = NormalizeRegion(account.Region);
            SteamWingmanRegionText = NormalizeRegion(account.WingmanRegion);
            SteamPremierRegionText = NormalizeRegion(account.PremierRegion);
            // Distinct keeps the first match in the order Premier, Wingman, Competitive, so with
            // one region the Premier spelling wins.
            var unique = new[] { account.PremierRegion, account.WingmanRegion, account.Region }
                .Select(NormalizeRegion)
                .Where(v => v.Length > 0)
                .Distinct(StringComparer.OrdinalIgnoreCase)
                .ToList();
            if (unique.Count == 0)
            {
                SteamRegionsText = string.Empty;
                return;
            }

            if (unique.Count == 1)
            {
                SteamRegionsText = unique[0];
                return;
            }

            var parts = new List<string>();
            if (SteamPremierRegionText.Length > 0) parts.Add("Premier: " + SteamPremierRegionText);
            if (SteamWingmanRegionText.Length > 0) parts.Add("Wingman: " + SteamWingmanRegionText);
            if (SteamCompRegionText.Length > 0) parts.Add("Competitive: " + SteamCompRegionText);
            SteamRegionsText = string.Join(" · ", parts);
        }

        /// <summary>
        /// Trims the value and returns empty for null, blank or all-ASCII-digit input: "  EU "
        /// becomes "EU", while "12" becomes "".
        /// </summary>
        internal static string NormalizeRegion(string? value)
        {
            var clean = value?.Trim();
            if (string.IsNullOrEmpty(clean)) return string.Empty;
            return clean.All(char.IsAsciiDigit) ? string.Empty : clean;
        }

        /// <summary>
        /// Marks the profile as loading and clears any earlier unavailable state.
        /// ApplyCommunityProfile clears the loading flag again.
        /// </summary>
        public void BeginCommunityProfileLoad()
        {
            SteamProfileLoading = true;
            SteamProfileUnavailable = false;
            SteamProfileUnavailableText = string.Empty;
        }

        /// <summary>
        /// A null profile, or one marked unavailable, sets the unavailable text and resets all
        /// community values. A blank message falls back to the localized default.
        /// </summary>
        public void ApplyCommunityProfile(SteamCommunityProfile? profile)
        {
            SteamProfileLoading = false;
            if (profile is null || !profile.Available)
            {
                SteamProfileUnavailable = true;
                SteamProfileUnavailableText = profile is null || string.IsNullOrWhiteSpace(profile.Message)
                    ? Localization.Loc.Get("L10N_Card_CommunityUnavailable")
                    : profile.Message;
                ResetCommunityValues();
                return;
            }

            SteamProfileUnavailable = false;
            SteamProfileUnavailableText = string.Empty;
            // The profile fills the account name only when ApplySteamState left it blank or "—".
            // The custom URL is preferred over the display name.
            if (string.IsNullOrWhiteSpace(SteamAccountNameText) || SteamAccountNameText == "—")
            {
                SteamAccountNameText = !string.IsNullOrWhiteSpace(profile.CustomUrl)
                    ? profile.CustomUrl
                    : string.IsNullOrWhiteSpace(profile.DisplayName) ? "—" : profile.DisplayName;
            }

            SteamCountryText = profile.CountryCode;
            SteamCountryDisplayText = string.IsNullOrWhiteSpace(profile.CountryCode) ? "—" : profile.CountryCode;
            // Stored before UpdateSteamStatusBadge runs below, so the badge's default branch sees
            // the new presence.
            _communityOnlineState = profile.OnlineState;
            SteamOnline = profile.OnlineState > 0;
            // Maps presence codes to text: 1 online, 2 busy, 3 away, 4 snooze, and anything else,
            // including 0, offline.
            SteamOnlineText = profile.OnlineState switch
            {
                1 => Localization.Loc.Get("L10N_Card_Online"),
                2 => "Busy",
                3 => "Away",
                4 => "Snooze",
                _ => Localization.Loc.Get("L10N_Card_Offline")
            };
            UpdateSteamStatusBadge();
            SteamLevelText = profile.SteamLevel?.ToString(CultureInfo.InvariantCulture) ?? "—";
            _communityGamesCount = profile.GamesCount;
            RefreshGamesText();
            // A VacBanned flag counts as at least one ban. Example: a public count of 0 with
            // VacBanned true gives 1. A null game ban count counts as zero.
            var effectiveVac = Math.Max(profile.PublicVacBanCount, profile.VacBanned == true ? 1 : 0);
            var effectiveGame = profile.PublicGameBanCount ?? 0;
            // The VAC ban label takes precedence over a game ban; the clear label shows only when
            // both counts are zero.
            if (effectiveVac > 0)
            {
                SteamVacStateText = Localization.Loc.Get("L10N_Card_VacBanned");
                SteamVacStateBrush = DangerBrush;
            }
            else if (effectiveGame > 0)
            {
                SteamVacStateText = Localization.Loc.Get("L10N_Card_GameBan");
                SteamVacStateBrush = DangerBrush;
            }
            else
            {
                SteamVacStateText = Localization.Loc.Get("L10N_Card_VacClear");
                SteamVacStateBrush = SuccessBrush;
            }
            // The stored ban counts are set only when the profile has checked public bans or shows
            // a VAC ban. Otherwise nothing here changes them.
            if (profile.PublicBansChecked || effectiveVac > 0)
                SetPublicBans(effectiveVac, effectiveGame, DateTime.UtcNow);
            SteamTradeStateText = NormalizeTradeState(profile.TradeBanState, out var tradeBrush);
            SteamTradeStateBrush = tradeBrush;
            // Maps visibility codes to text: 3 public, 2 friends only, 1 private, and any other
            // value unknown.
            SteamCommunityStateText = profile.CommunityVisibility switch
            {
                3 => Localization.Loc.Get("L10N_Card_PublicProfile"),
                2 => Localization.Loc.Get("L10N_Card_FriendsOnly"),
                1 => Localization.Loc.Get("L10N_Card_PrivateProfile"),
                _ => Localization.Loc.Get("L10N_Card_VisibilityUnknown")
            };
        }

        /// <summary>
        /// Clears presence, country, level, games, ban, trade and visibility values to dashes or
        /// muted brushes. The badge is updated last, after the online state is zeroed, so it falls
        /// back to the app link state.
        /// </summary>
        private void ResetCommunityValues()
        {
            _communityOnlineState = 0;
            SteamOnline = false;
            SteamOnlineText = "—";
            SteamCountryText = string.Empty;
            SteamCountryDisplayText = "—";
            SteamLevelText = "—";
            _communityGamesCount = null;
            RefreshGamesText();
            SteamVacStateText = "—";
            SteamVacStateBrush = MutedBrush;
            SteamTradeStateText = "—";
            SteamTradeStateBrush = MutedBrush;
            SteamCommunityStateText = "—";
            UpdateSteamStatusBadge();
        }

        /// <summary>
        /// Treats missing counts as zero: (3, null, 2) gives 5.
        /// </summary>
        private static int SumRecord(int? wins, int? ties, int? losses)
            => (wins ?? 0) + (ties ?? 0) + (losses ?? 0);

        /// <summary>
        /// Prime is inferred from activity. Any rating above zero, any non-zero Premier,
        /// Competitive or Wingman record, or any rank string marks the account as Prime. A
        /// connected account with none of these shows No Prime in the danger colour, and a
        /// disconnected one hides the badge.
        /// </summary>
        private void ApplyPrimeState(Account account)
        {
            if (!account.IsConnected)
            {
                SteamPrimeVisible = false;
                SteamPrimeShortText = string.Empty;
                SteamPrimeText = "—";
                SteamPrimeActive = false;
                SteamPrimeBrush = MutedBrush;
                return;
            }

            var played = (account.PremierRating ?? 0) > 0
                || SumRecord(account.PremierWins, account.PremierTies, account.PremierLosses) > 0
                || SumRecord(account.CompetitiveWins, account.CompetitiveTies, account.CompetitiveLosses) > 0
                || SumRecord(account.WingmanWins, account.WingmanTies, account.WingmanLosses) > 0
                || !string.IsNullOrWhiteSpace(account.SkillGroup)
                || !string.IsNullOrWhiteSpace(account.WingmanSkillGroup);

            SteamPrimeActive = played;
            SteamPrimeBrush = played ? SuccessBrush : DangerBrush;
            if (played)
            {
                SteamPrimeText = "Prime";
                SteamPrimeShortText = "PRIME";
            }
            else
            {
                SteamPrimeText = Localization.Loc.Get("L10N_Card_NoPrime");
                SteamPrimeShortText = Localization.Loc.Get("L10N_Card_NoPrimeShort");
            }
            SteamPrimeVisible = true;
        }

        /// <summary>
        /// Blank input gives "—" muted, "None" in any case gives "Unrestricted" in the success
        /// colour, and text containing "banned" or "restricted" is shown trimmed in the danger
        /// colour. Anything else, such as "Probation", is shown trimmed and muted.
        /// </summary>
        private static string NormalizeTradeState(string? raw, out SolidColorBrush brush)
        {
            if (string.IsNullOrWhiteSpace(raw))
            {
                brush = MutedBrush;
                return "—";
            }

            var clean = raw.Trim();
            if (string.Equals(clean, "None", StringComparison.OrdinalIgnoreCase))
            {
                brush = SuccessBrush;
                return "Unrestricted";
            }
            if (clean.Contains("banned", StringComparison.OrdinalIgnoreCase)
                || clean.Contains("restricted", StringComparison.OrdinalIgnoreCase))
            {
                brush = DangerBrush;
                return clean;
            }

            brush = MutedBrush;
            return clean;
        }

        /// <summary>
        /// A blank group shows the unranked icon only when connected and that icon is loaded. A
        /// non-numeric group, a number with no entry in RankIcons, or an image that failed to load
        /// gives null with visible false. " 7 " is trimmed and parsed as 7.
        /// </summary>
        private static ImageSource? RankIconFor(string? skillGroup, bool connected, out bool visible)
        {
            visible = false;
            if (string.IsNullOrWhiteSpace(skillGroup))
            {
                if (connected && UnrankedIcon is not null)
                {
                    visible = true;
                    return UnrankedIcon;
                }
                return null;
            }
            if (!int.TryParse(skillGroup.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
                return null;
            if (!RankIcons.TryGetValue(level, out var lazy))
                return null;
            var image = lazy.Value;
            if (image is null)
                return null;
            visible = true;
            return image;
        }

        /// <summary>
        /// Maps levels 1 to 18 to images at paths like "/assets/ranks/{prefix}_7.png". Each image
        /// loads only when first read, and a failed load is cached as null.
        /// </summary>
        private static Dictionary<int, Lazy<ImageSource?>> BuildRankIcons(string prefix)
        {
            var map = new Dictionary<int, Lazy<ImageSource?>>();
            for (var level = 1; level <= 18; level++)
            {
                var uri = $"/assets/ranks/{prefix}_{level}.png";
                // uri is declared inside the loop, so each lambda captures its own path, not the
                // last one.
                map[level] = new Lazy<ImageSource?>(() => LoadPackImage(uri));
            }
            return map;
        }

        /// <summary>
        /// Same rules as RankIconFor, but uses WingmanIcons and UnrankedWingmanIcon.
        /// </summary>
        private static ImageSource? WingmanIconFor(string? skillGroup, bool connected, out bool visible)
        {
            visible = false;
            if (string.IsNullOrWhiteSpace(skillGroup))
            {
                if (connected && UnrankedWingmanIcon is not null)
                {
                    visible = true;
                    return UnrankedWingmanIcon;
                }
                return null;
            }
            if (!int.TryParse(skillGroup.Trim(), NumberStyles.Integer, CultureInfo.InvariantCulture, out var level))
                return null;
            if (!WingmanIcons.TryGetValue(level, out var lazy))
                return null;
            var image = lazy.Value;
            if (image is null)
                return null;
            visible = true;
            return image;
        }

        /// <summary>
        /// NumberStyles.Integer allows surrounding whitespace, so " 7 " still matches. A known
        /// level returns its name, and a blank group on a connected account returns Unranked.
        /// Anything else, including an unknown number, returns an empty string.
        /// </summary>
        private static string RankNameFor(string? skillGroup, bool connected)
        {
            if (int.TryParse(skillGroup, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level)
                && SkillGroupNames.TryGetValue(level, out var name))
                return name;

            return string.IsNullOrWhiteSpace(skillGroup) && connected ? Localization.Loc.Get("L10N_Dash_Unranked") : string.Empty;
        }

        /// <summary>
        /// A known level returns its number, and a blank group returns "—". Any other non-blank
        /// value is returned trimmed: "25" with no name entry gives "25", and "abc" gives "abc".
        /// </summary>
        private static string WingmanLevelFor(string? skillGroup, bool connected)
        {
            if (int.TryParse(skillGroup, NumberStyles.Integer, CultureInfo.InvariantCulture, out var level)
                && SkillGroupNames.ContainsKey(level))
                return level.ToString(CultureInfo.InvariantCulture);

            return string.IsNullOrWhiteSpace(skillGroup) && connected ? "—"
                : !string.IsNullOrWhiteSpace(skillGroup) ? skillGroup.Trim()
                : "—";
        }

        /// <summary>
        /// Loads an application resource through a pack URI. Any exception returns null, which the
        /// icon helpers treat as no image.
        /// </summary>
        private static ImageSource? LoadPackImage(string path)
        {
            try
            {
                var bitmap = new BitmapImage(new Uri($"pack://application:,,,{path}", UriKind.Absolute));
                // DecodePixelHeight (not Width) keeps the aspect ratio.
                bitmap.DecodePixelHeight = RankIconDecodePixelHeight;
                // A frozen bitmap is immutable and can be shared across threads, which matters
                // because the icons are cached in static lazy maps.
                bitmap.Freeze();
                return bitmap;
            }
            catch
            {
                return null;
            }
        }
    }
}
