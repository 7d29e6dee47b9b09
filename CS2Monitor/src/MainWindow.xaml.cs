/*
 * Code-behind for the main shell window. The constructor builds a MainViewModel from services
 * resolved through AppHost and wires its modal login and guard-code dialogs. It also sets up the
 * tray icon, a one-second dispatcher timer that drives the view model, saved window bounds, and
 * Win32 hooks for maximize clamping and a global hotkey. ShowPage switches pages by toggling each
 * view's visibility, syncing radios and starting page-specific loads, while OpenDetails binds a
 * card to the details page and prepares its layout and navigation. Per-account cooldown
 * notifications live in a JSON file under local app data and are checked every second, so each
 * stored end time raises a balloon once. Theme and language changes rebuild the window through
 * RecreateWindow, and _recreatingUi stops the old window's Closing and Closed handlers from hiding
 * it or shutting down the app.
 */
using CS2Monitor.Data.Models;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Services.Api;
using CS2Monitor.Services.Steam;
using CS2Monitor.ViewModels;
using CS2Monitor.Views;
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Interop;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Navigation;

namespace CS2Monitor;

/// <summary>
/// Interaction logic for MainWindow.xaml
/// </summary>
public partial class MainWindow : Window
{
    /// <summary>
    /// Main timer that calls MainViewModel.Tick. Its interval follows RefreshIntervalSeconds and is
    /// never shorter than one second.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _timer;
    private readonly MainViewModel _viewModel;
    /// <summary>
    /// Nav button that currently has the active style. SetActiveNav puts it back to the normal
    /// style before it highlights another button.
    /// </summary>
    private Button? _activeNav;
    /// <summary>
    /// Column of each rank tile as it was first seen in DetailsRankGrid, clamped to 0..2.
    /// ApplyDetailsResponsiveLayout later moves tiles, so it always places them from this recorded
    /// column rather than from their current one.
    /// </summary>
    private readonly Dictionary<UIElement, int> _detailsRankOriginalColumns = new();
    /// <summary>
    /// Debounce timer for note edits. It is created on the first text change and restarted on every
    /// later change, so a save happens only after 500 ms without typing.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _detailsNoteTimer;
    /// <summary>
    /// Card whose note edit is still waiting to be saved. FlushDetailsNote takes it, clears it and
    /// saves it.
    /// </summary>
    private AccountCard? _pendingDetailsNote;
    /// <summary>
    /// One-second background-priority timer created by StartDetailsCooldownWatch and stopped when
    /// the window closes.
    /// </summary>
    private System.Windows.Threading.DispatcherTimer? _detailsCooldownTimer;
    /// <summary>
    /// Card the VAC overlays act on. It is set when an overlay opens and cleared when the overlay
    /// closes or applies its change.
    /// </summary>
    private AccountCard? _dialogCard;
    /// <summary>
    /// True while RecreateWindow swaps this window for a new one. During that time Closing does not
    /// hide the window to the tray and Closed does not shut the application down.
    /// </summary>
    private bool _recreatingUi;
    /// <summary>
    /// Notification state keyed by SteamId64, compared case-insensitively. LoadCooldownNotify
    /// replaces the whole map.
    /// </summary>
    private Dictionary<string, CooldownNotifyEntry> _cooldownNotify = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Path of the notification file, in a CS2Monitor folder under local application data. It is
    /// rebuilt on every access.
    /// </summary>
    private static string CooldownNotifyPath => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
        "CS2Monitor", "cooldown-notify.json");

    /// <summary>
    /// Replaces the in-memory map with the file's contents. The map is reset before reading, so a
    /// missing, unreadable or malformed file leaves it empty, because every exception is swallowed.
    /// </summary>
    private void LoadCooldownNotify()
    {
        _cooldownNotify = new(StringComparer.OrdinalIgnoreCase);
        try
        {
            if (!File.Exists(CooldownNotifyPath)) return;
            // The deserialized dictionary uses the default ordinal comparer. Its entries are
            // therefore copied into the case-insensitive map, and keys that differ only in case
            // end up as the last one read.
            var loaded = JsonSerializer.Deserialize<Dictionary<string, CooldownNotifyEntry>>(File.ReadAllText(CooldownNotifyPath));
            if (loaded != null)
                foreach (var kv in loaded) _cooldownNotify[kv.Key] = kv.Value;
        }
        catch { }
    }

    /// <summary>
    /// Writes the map as indented UTF-8 JSON without a byte-order mark, creating the folder first.
    /// Any write failure is swallowed, so the state then exists only in memory.
    /// </summary>
    private void SaveCooldownNotify()
    {
        try
        {
            var dir = Path.GetDirectoryName(CooldownNotifyPath);
            if (!string.IsNullOrEmpty(dir)) Directory.CreateDirectory(dir);
            File.WriteAllText(CooldownNotifyPath, JsonSerializer.Serialize(
                _cooldownNotify, new JsonSerializerOptions { WriteIndented = true }), new UTF8Encoding(false));
        }
        catch { }
    }

    /// <summary>Drops saved notification state for a removed account.</summary>
    internal void ForgetCooldownNotify(string steamId64)
    {
        // Blank ids are ignored. The file is reloaded first so the removal applies to the latest
        // saved state, and it is rewritten only when an entry was actually removed.
        if (string.IsNullOrWhiteSpace(steamId64)) return;
        LoadCooldownNotify();
        if (!_cooldownNotify.Remove(steamId64)) return;
        SaveCooldownNotify();
    }

    /// <summary>
    /// Gets or creates the card's entry. A new entry is disabled, has no end time and is added to
    /// the map without being saved. Either way the stored persona is refreshed from the card's
    /// name, so later toasts show its current name.
    /// </summary>
    private CooldownNotifyEntry EntryFor(AccountCard card)
    {
        if (!_cooldownNotify.TryGetValue(card.SteamId, out var entry))
        {
            entry = new CooldownNotifyEntry();
            _cooldownNotify[card.SteamId] = entry;
        }
        entry.Persona = card.Name;
        return entry;
    }

    /// <summary>
    /// Reloads the saved state, starts the one-second ticks, then ticks once right away. That first
    /// tick means cooldowns that ended while the app was closed are announced immediately instead
    /// of a second later.
    /// </summary>
    internal void StartDetailsCooldownWatch()
    {
        LoadCooldownNotify();
        _detailsCooldownTimer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromSeconds(1),
        };
        _detailsCooldownTimer.Tick += (_, _) => TickDetailsCooldownWatch();
        _detailsCooldownTimer.Start();
        TickDetailsCooldownWatch();
    }

    private void TickDetailsCooldownWatch()
    {
        // The current UTC time is read once, so the update pass, the firing pass and the
        // stale-event check all compare against the same moment.
        var now = DateTime.UtcNow;
        var changed = false;
        // Any account with notifications on: track its cooldown end as data refreshes.
        foreach (var card in Vm.Accounts)
        {
            // Only accounts that are loaded and have an enabled entry are updated here. Cards
            // without an entry are never tracked.
            if (!_cooldownNotify.TryGetValue(card.SteamId, out var entry) || !entry.Enabled) continue;
            entry.Persona = card.Name;
            // A new end is recorded only while the ban is still running and differs from the
            // stored end. Example: stored end 10:00Z, ban extended to 12:00Z, so EndUtc becomes
            // 12:00Z and NotifiedEndUtc is cleared, letting the new end raise its own toast. An
            // active end that has already passed is not recorded by this pass.
            if (card.ActiveBanEndAt is { } active && active.ToUniversalTime() > now
                && (entry.EndUtc is not { } known || known != active.ToUniversalTime()))
            {
                entry.EndUtc = active.ToUniversalTime();
                entry.NotifiedEndUtc = null;
                changed = true;
            }
        }
        // Fire once per stored end time when it passes (even if the card later disappears).
        foreach (var entry in _cooldownNotify.Values)
        {
            // An entry fires when it is enabled, its end is at or before now, and NotifiedEndUtc
            // differs from that end. NotifiedEndUtc is set before the toast, so each end fires at
            // most once per run, and at most once overall once the file is saved.
            if (!entry.Enabled || entry.EndUtc is not { } end) continue;
            if (end > now) continue;
            if (entry.NotifiedEndUtc is { } done && done == end) continue;
            entry.NotifiedEndUtc = end;
            changed = true;
            // The end appears in local time using the current culture, as a two-digit day,
            // abbreviated month, four-digit year and 24-hour time.
            ShowDetailsToast(
                Loc.Get("L10N_Detail_CooldownEndedTitle"),
                Loc.Format("L10N_Detail_CooldownEndedBody", entry.Persona, end.ToLocalTime().ToString("dd MMM yyyy, HH:mm", CultureInfo.CurrentCulture)));
        }
        // While the window is active, refresh the open details page once its
        // upcoming events have gone stale.
        if (IsActive && DetailsView.IsVisible
            && DetailsView.DataContext is AccountCard openCard
            && openCard.HasStaleUpcomingEvents(now))
        {
            // HasStaleUpcomingEvents decides when the refresh is needed, so the details events are
            // not rebuilt on every one-second tick.
            openCard.RefreshDetailsEvents();
        }
        // The file is written only when an entry changed, so idle ticks never touch the disk.
        if (changed) SaveCooldownNotify();
    }

    /// <summary>
    /// Prev/Next and the position label use a fresh snapshot of the dashboard's filtered, ordered
    /// accounts.
    /// </summary>
    private void UpdateDetailsNav(AccountCard card)
    {
        // Step through the same set the Dashboard grid renders, in its order.
        var set = Vm.DashboardAccounts.ToList();
        // The label is one-based: the third of eight cards reads 3 of 8. A card outside the set
        // gets -1, so the label reads 0 and both buttons are disabled, since Prev needs index > 0
        // and Next needs index >= 0.
        var index = set.IndexOf(card);
        if (DetailsPositionText != null)
            DetailsPositionText.Text = Loc.Format("L10N_Detail_AccountPosition", index + 1, set.Count);
        if (DetailsPrevButton != null) DetailsPrevButton.IsEnabled = index > 0;
        if (DetailsNextButton != null) DetailsNextButton.IsEnabled = index >= 0 && index < set.Count - 1;
        // EntryFor may create an unsaved default entry here. The tick that follows records the
        // card's end at once when notifications are already on.
        if (DetailsNotifyToggle != null) DetailsNotifyToggle.IsChecked = EntryFor(card).Enabled;
        TickDetailsCooldownWatch();
        card.RefreshDetailsEvents();
    }

    /// <summary>
    /// Steps from the open card by delta within a fresh snapshot. If no card or an unlisted card is
    /// open, the base is -1, so Next opens the first card and Prev does nothing. Indexes past
    /// either end do nothing; there is no wrap-around.
    /// </summary>
    private void StepDetails(int delta)
    {
        var set = Vm.DashboardAccounts.ToList();
        if (set.Count == 0) return;
        var current = DetailsView.DataContext as AccountCard;
        var index = (current == null ? -1 : set.IndexOf(current)) + delta;
        if (index < 0 || index >= set.Count) return;
        OpenDetails(set[index]);
    }

    private void DetailsPrev_Click(object sender, RoutedEventArgs e) => StepDetails(-1);
    private void DetailsNext_Click(object sender, RoutedEventArgs e) => StepDetails(1);

    /// <summary>
    /// Expanding the More menu hides the edit panel so the two never show together. Collapsing the
    /// menu leaves the panel as it is.
    /// </summary>
    private void DetailsMore_Click(object sender, RoutedEventArgs e)
    {
        if (DetailsEditPanel != null && (DetailsMoreButton?.IsExpanded ?? false))
            DetailsEditPanel.Visibility = Visibility.Collapsed;
    }

    private void DetailsEditCancel_Click(object sender, RoutedEventArgs e)
    {
        if (DetailsEditPanel != null) DetailsEditPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// Saves the organization fields of the card behind the button, reports its name in the status
    /// bar, then closes the edit panel.
    /// </summary>
    private async void DetailsEditSave_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;
        await Vm.SaveAccountOrganizationAsync(card);
        Vm.StatusMessage = Loc.Format("L10N_Main_OrganizationSaved", card.Name);
        if (DetailsEditPanel != null) DetailsEditPanel.Visibility = Visibility.Collapsed;
    }

    /// <summary>
    /// The menu is built in code on each click, so every item's closure captures this particular
    /// card. Each action starts a view-model task without awaiting it.
    /// </summary>
    private void DetailsReconnect_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;

        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = System.Windows.Controls.Primitives.PlacementMode.Bottom };
        // Creates a menu item with a small glyph icon in the muted text brush. The brush is null
        // when that resource cannot be found.
        void Add(string header, string glyph, Action action)
        {
            var item = new MenuItem
            {
                Header = header,
                Icon = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    Foreground = TryFindResource("MutedTextBrush") as Brush,
                },
            };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add(Loc.Get("L10N_Card_ReconnectSteam"), "\uE72E", () => Vm.ConnectSteamAsync(card));
        Add(Loc.Get("L10N_Btn_Disconnect"), "\uE71B", () => Vm.DisconnectSteamAsync(card));
        Add(Loc.Get("L10N_Btn_SaveLogin"), "\uE72E", () => Vm.ToggleSavedSteamLoginCommand.ExecuteAsync(card));
        Add(Loc.Get("L10N_Btn_SwitchToAccount"), "\uE715", () => Vm.SwitchSteamCommand.ExecuteAsync(card));
        menu.IsOpen = true;
        // The open timeline refreshes as soon as the menu opens. The menu actions themselves run
        // later, only when an item is clicked.
        RefreshOpenDetailsTimeline();
    }

    private void DetailsShowMoreMaps_Click(object sender, RoutedEventArgs e)
    {
        if (DetailsView.DataContext is not AccountCard card) return;
        // Toggles whether the open card shows all competitive maps or a shorter list.
        card.SetCompMapsExpanded(!card.CompMapsExpanded);
    }

    /// <summary>
    /// Answers one confirmation of the open account by hand; the button's Tag says whether it
    /// allows or denies it.
    /// </summary>
    private async void DetailsConfirmation_Click(object sender, RoutedEventArgs e)
    {
        // Both patterns must match: the clicked element's DataContext is the confirmation and its
        // Tag is a string. Any Tag other than exactly "Allow" (case-sensitive) is sent as a deny.
        if (DetailsView.DataContext is not AccountCard card
            || sender is not FrameworkElement { DataContext: SteamConfirmation conf, Tag: string answer }) return;
        await Vm.SteamConfirmationActAsync(card, conf, answer == "Allow");
    }

    private void DetailsNotifyToggle_Click(object sender, RoutedEventArgs e)
    {
        // An unset (null) toggle state counts as off.
        if (DetailsView.DataContext is not AccountCard card || sender is not System.Windows.Controls.Primitives.ToggleButton toggle) return;
        var entry = EntryFor(card);
        entry.Enabled = toggle.IsChecked ?? false;
        // Each toggle re-arms the entry from the card's current end and clears NotifiedEndUtc. If
        // that end has already passed and notifications are on, the next tick raises the toast at
        // once.
        if (card.ActiveBanEndAt is { } end)
        {
            entry.EndUtc = end.ToUniversalTime();
            entry.NotifiedEndUtc = null;
        }
        // The choice is saved immediately and confirmed with a toast naming the new state.
        SaveCooldownNotify();
        ShowDetailsToast(Loc.Get("L10N_Detail_CooldownNotificationTitle"),
            Loc.Get(entry.Enabled ? "L10N_Detail_CooldownNotificationOn" : "L10N_Detail_CooldownNotificationOff"));
    }

    /// <summary>
    /// Runs only when the open card has an active ban end. It asks where to save a single-event
    /// iCalendar file named after the SteamId.
    /// </summary>
    private void DetailsAddCalendar_Click(object sender, RoutedEventArgs e)
    {
        if (DetailsView.DataContext is not AccountCard card || card.ActiveBanEndAt is not { } end) return;
        var dialog = new SaveFileDialog
        {
            Title = Loc.Get("L10N_Detail_SaveCooldownReminder"),
            FileName = $"CS2Monitor-cooldown-{card.SteamId}.ics",
            Filter = "iCalendar file (*.ics)|*.ics",
        };
        if (dialog.ShowDialog(this) != true) return;
        try
        {
            var utc = end.ToUniversalTime();
            // Every timestamp uses the basic UTC form with a literal T and Z and the invariant
            // culture, so the output does not depend on the user's locale.
            var stamp = DateTime.UtcNow.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture);
            // Backslash is escaped first, then comma, semicolon and newline, following iCalendar
            // TEXT rules. Doing backslash first keeps the later escapes from being doubled.
            // Example: "a,b" becomes "a\,b". A null name becomes "account".
            var title = (card.Name ?? "account").Replace("\\", "\\\\").Replace(",", "\\,").Replace(";", "\\;").Replace("\n", "\\n");
            // Lines are joined with CRLF as iCalendar requires. The trailing empty element makes
            // the last line end with CRLF too. The event starts at the UTC end, lasts 15 minutes
            // and gets a random UID.
            var ics = string.Join("\r\n", new[]
            {
                "BEGIN:VCALENDAR",
                "VERSION:2.0",
                "PRODID:-//CS2Monitor//Cooldown//EN",
                "CALSCALE:GREGORIAN",
                "BEGIN:VEVENT",
                "UID:" + Guid.NewGuid().ToString("N") + "@cs2monitor",
                "DTSTAMP:" + stamp,
                "DTSTART:" + utc.ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
                "DTEND:" + utc.AddMinutes(15).ToString("yyyyMMdd'T'HHmmss'Z'", CultureInfo.InvariantCulture),
                "SUMMARY:CS2 cooldown ends - " + title,
                "DESCRIPTION:Competitive matchmaking unlocks.",
                "END:VEVENT",
                "END:VCALENDAR",
                "",
            });
            // Written as UTF-8 without a byte-order mark. Any write failure is shown in a toast
            // with the exception message instead of leaving the handler.
            File.WriteAllText(dialog.FileName, ics, new UTF8Encoding(false));
            ShowDetailsToast(Loc.Get("L10N_Detail_CalendarSaved"), dialog.FileName);
        }
        catch (Exception ex)
        {
            ShowDetailsToast(Loc.Get("L10N_Detail_CalendarFailed"), ex.Message);
        }
    }

    private void DetailsNote_TextChanged(object sender, TextChangedEventArgs e)
    {
        // Each change restarts the 500 ms debounce. If the user has moved to another account while
        // a save was still pending, the earlier card is saved first, so its edit is not lost when
        // the pending card is replaced.
        if (DetailsView.DataContext is not AccountCard card) return;
        if (_pendingDetailsNote != null && _pendingDetailsNote != card) FlushDetailsNote();
        _pendingDetailsNote = card;
        _detailsNoteTimer?.Stop();
        _detailsNoteTimer ??= new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Background)
        {
            Interval = TimeSpan.FromMilliseconds(500),
        };
        // Removing the handler before adding it keeps exactly one handler on the reused timer,
        // however many keystrokes arrive.
        _detailsNoteTimer.Tick -= DetailsNoteTimer_Tick;
        _detailsNoteTimer.Tick += DetailsNoteTimer_Tick;
        _detailsNoteTimer.Start();
    }

    private void DetailsNoteTimer_Tick(object? sender, EventArgs e) => FlushDetailsNote();

    /// <summary>
    /// Stops the timer, takes and clears the pending card, then starts its save without awaiting
    /// it. Closed also calls this so an edit made just before closing is still saved; with nothing
    /// pending it only stops the timer.
    /// </summary>
    private void FlushDetailsNote()
    {
        _detailsNoteTimer?.Stop();
        var card = _pendingDetailsNote;
        _pendingDetailsNote = null;
        if (card != null) _ = Vm.SaveAccountOrganizationAsync(card);
    }

    private void DetailsBody_SizeChanged(object sender, SizeChangedEventArgs e) => ApplyDetailsResponsiveLayout();

    /// <summary>
    /// Below 950 DIPs of body width the rail column shrinks to zero and the rail moves under the
    /// body (row 1, column 0) with a top margin. Wider, it sits to the right in a 340-wide column.
    /// Example: 900 wide stacks; 1200 wide is side by side.
    /// </summary>
    internal void ApplyDetailsResponsiveLayout()
    {
        if (DetailsBody == null || DetailsRailColumn == null || DetailsRail == null) return;
        var narrow = DetailsBody.ActualWidth < 950;
        DetailsRailColumn.Width = narrow ? new GridLength(0) : new GridLength(340);
        Grid.SetRow(DetailsRail, narrow ? 1 : 0);
        Grid.SetColumn(DetailsRail, narrow ? 0 : 1);
        DetailsRail.Margin = narrow ? new Thickness(0, 20, 0, 0) : new Thickness(24, 0, 0, 0);

        if (DetailsRankGrid == null) return;
        foreach (UIElement child in DetailsRankGrid.Children)
        {
            // A tile's XAML column is recorded the first time it is seen, clamped to 0..2, so a
            // column of 5 is stored as 2. Later calls reuse the record, because the column written
            // below would otherwise be read back as the original.
            if (!_detailsRankOriginalColumns.ContainsKey(child))
                _detailsRankOriginalColumns[child] = Math.Clamp(Grid.GetColumn(child), 0, 2);
        }

        // DetailsRankLayout decides one-column mode from the width on its own, separately from the
        // 950 rail threshold above.
        var oneColumn = DetailsRankLayout.IsOneColumn(DetailsBody.ActualWidth);
        var columns = DetailsRankLayout.ColumnCount(oneColumn);
        var rowCount = DetailsRankLayout.RowCount(oneColumn);

        // Column and row definitions are rebuilt only when their counts change, so repeated resize
        // events do not churn the grid.
        if (DetailsRankGrid.ColumnDefinitions.Count != columns)
        {
            DetailsRankGrid.ColumnDefinitions.Clear();
            for (var i = 0; i < columns; i++)
                DetailsRankGrid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        }

        if (DetailsRankGrid.RowDefinitions.Count != rowCount)
        {
            DetailsRankGrid.RowDefinitions.Clear();
            for (var i = 0; i < rowCount; i++)
                DetailsRankGrid.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
        }

        // Each tile is placed from its recorded original column through
        // DetailsRankLayout.PositionFor, which maps it to a row and column for the current mode.
        foreach (UIElement child in DetailsRankGrid.Children)
        {
            var originalColumn = _detailsRankOriginalColumns.TryGetValue(child, out var column) ? column : 0;
            var placement = DetailsRankLayout.PositionFor(originalColumn, oneColumn);
            Grid.SetRow(child, placement.Row);
            Grid.SetColumn(child, placement.Column);
        }
    }

    internal void RefreshOpenDetailsTimeline()
    {
        // Nothing happens unless the details page is visible and bound to a card. Callers include
        // the timer, window activation, a completed check and manual refresh actions.
        if (DetailsView.Visibility != Visibility.Visible)
        {
            return;
        }

        if (DetailsView.DataContext is AccountCard card)
        {
            card.RefreshDetailsEvents();
        }
    }

    /// <summary>
    /// A toast is both a status-bar message and a tray balloon. The balloon appears only when the
    /// view model's ShowBalloon delegate, set in SetupTray, is present.
    /// </summary>
    private void ShowDetailsToast(string title, string message)
    {
        Vm.StatusMessage = message;
        Vm.ShowBalloon?.Invoke(title, message);
    }

    /// <summary>
    /// Key of the last page shown other than Details. ShowPage never stores Details here.
    /// </summary>
    private string _currentPage = ShellNavigationMap.DashboardKey;
    /// <summary>
    /// Page Back returns to from details. OpenDetails captures it through ShellNavigationMap.
    /// </summary>
    private string _detailsReturnPage = ShellNavigationMap.DashboardKey;
    private TrayIconService? _tray;

    /// <summary>
    /// The window message and monitor flag used by the maximize clamp and by the monitor lookup in
    /// WorkAreaFor.
    /// </summary>
    private const int WmGetMinMaxInfo = 0x0024;
    private const int MonitorDefaultToNearest = 0x00000002;
    /// <summary>
    /// HwndSource holding the maximize hook, kept so Closed can remove the hook.
    /// </summary>
    private HwndSource? _maximizeClampSource;

    // Global Ctrl+Shift+G copies the Steam Guard code of the account shown on
    // the details page.
    private const int WmHotkey = 0x0312;
    /// <summary>
    /// Identifier passed to RegisterHotKey and UnregisterHotKey, and compared in
    /// GuardHotkeyWndProc; all three must use the same value.
    /// </summary>
    private const int GuardHotkeyId = 0x4752;
    /// <summary>
    /// Modifier flags for Control and Shift, a no-repeat flag so holding the keys fires only once,
    /// and the virtual-key code for G.
    /// </summary>
    private const uint ModControl = 0x0002;
    private const uint ModShift = 0x0004;
    private const uint ModNoRepeat = 0x4000;
    private const uint VkG = 0x47;
    /// <summary>
    /// Window handle the hotkey was registered on. Zero means there is nothing to unregister.
    /// </summary>
    private nint _guardHotkeyHandle;

    /// <summary>
    /// Win32 monitor functions used to find a monitor and read its full and work rectangles.
    /// </summary>
    [DllImport("user32.dll")]
    private static extern nint MonitorFromWindow(nint hwnd, int flags);

    [DllImport("user32.dll")]
    private static extern nint MonitorFromRect(ref NativeRect lprc, int flags);

    [DllImport("user32.dll")]
    private static extern bool GetMonitorInfo(nint hMonitor, ref NativeMonitorInfo info);

    /// <summary>
    /// Win32 hotkey registration, tied to this window's handle and the identifier above.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool RegisterHotKey(nint hWnd, int id, uint fsModifiers, uint vk);

    [DllImport("user32.dll", SetLastError = true)]
    private static extern bool UnregisterHotKey(nint hWnd, int id);

    public MainWindow()
    {
        InitializeComponent();

        // Use the icon file next to the executable when it is present.
        try
        {
            // An icon file beside the executable replaces the XAML icon. A missing file keeps the
            // XAML icon, and any load error is swallowed.
            var icoPath = Path.Combine(AppContext.BaseDirectory, "cs2monitor.ico");
            if (File.Exists(icoPath))
                Icon = new System.Windows.Media.Imaging.BitmapImage(new Uri(icoPath));
        }
        catch { }

        // Applies the current language's flow direction to the window before content is bound.
        Loc.ApplyFlowDirection(this);

        // Each service lookup may return null, and the view model receives them as they are.
        // settings, however, is dereferenced with ! below, so a missing SettingsService throws
        // from the constructor.
        var database     = (DatabaseService?)AppHost.GetService(typeof(DatabaseService));
        var stats        = (CsStatsService?)AppHost.GetService(typeof(CsStatsService));
        var license      = (LicenseService?)AppHost.GetService(typeof(LicenseService));
        var api          = (CloudflareApiService?)AppHost.GetService(typeof(CloudflareApiService));
        var steamService = (SteamAccountService?)AppHost.GetService(typeof(SteamAccountService));
        var settings     = (SettingsService?)AppHost.GetService(typeof(SettingsService));
        _viewModel = new MainViewModel(api, database, stats, license, steamService, settings);

        // Login dialogs are shown modally on the UI thread.
        _viewModel.SteamLoginPresenter = (expectedSteamId64, _) =>
        {
            // Dispatcher.Invoke runs the modal dialog on the UI thread and blocks the calling
            // thread until it closes. The presenter then returns an already-completed task
            // carrying the dialog's result. The second parameter is unused.
            SteamLoginWindow? w = null;
            return Dispatcher.Invoke(() =>
            {
                w = new SteamLoginWindow(expectedSteamId64) { Owner = this };
                w.ShowDialog();
                return Task.FromResult(w.Result);
            });
        };

        _viewModel.SteamQrLoginPresenter = (expectedAccount, _) =>
        {
            // Same pattern for the QR login dialog, which receives the expected account.
            SteamQrLoginWindow? w = null;
            return Dispatcher.Invoke(() =>
            {
                w = new SteamQrLoginWindow(expectedAccount) { Owner = this };
                w.ShowDialog();
                return Task.FromResult(w.Result);
            });
        };

        // Prompts for the account name and password.
        _viewModel.SteamCredentialsPresenter = (expectedAccountName, _) =>
        {
            // Cancellation, account name and password are copied from the closed dialog into a
            // SteamCredentialsResult.
            SteamCredentialsWindow? w = null;
            return Dispatcher.Invoke(() =>
            {
                w = new SteamCredentialsWindow(expectedAccountName) { Owner = this };
                w.ShowDialog();
                return Task.FromResult(new SteamCredentialsResult
                {
                    Cancelled   = w.Cancelled,
                    AccountName = w.AccountName,
                    Password    = w.Password,
                });
            });
        };

        // Steam Guard codes for automatic re-login are asked through a dialog.
        if (AppHost.GetService(typeof(SteamAutoReloginService)) is SteamAutoReloginService autoRelogin)
        {
            // Unlike the presenters above, this one awaits InvokeAsync instead of blocking. The
            // dialog shows the loaded account's name when one matches by exact ordinal SteamId,
            // otherwise the raw SteamId64. A cancelled dialog returns null, and
            // ConfigureAwait(false) lets the caller's continuation resume off the UI thread.
            autoRelogin.GuardCodePresenter = async (steamId64, _) =>
                await Dispatcher.InvokeAsync(() =>
                {
                    var name = _viewModel.Accounts.FirstOrDefault(a =>
                        string.Equals(a.SteamId, steamId64, StringComparison.Ordinal))?.Name ?? steamId64;
                    var w = new SteamGuardCodeWindow(name) { Owner = this };
                    return w.ShowDialog() == true ? w.Code : null;
                }).Task.ConfigureAwait(false);
        }

        // Vm reads DataContext, so every handler that uses Vm relies on this assignment; SetupTray
        // runs after it.
        DataContext = _viewModel;
        SetupTray();

        // The Steam auto-refresh period is set in seconds, from the stored setting.
        _viewModel.SetSteamAutoRefresh(settings!.Current.RefreshSeconds);

        // Render priority; the one-second interval is replaced below from RefreshIntervalSeconds.
        _timer = new System.Windows.Threading.DispatcherTimer(System.Windows.Threading.DispatcherPriority.Render)
        {
            Interval = TimeSpan.FromSeconds(1),
        };

        _timer.Tick += (_, _) =>
        {
            // The view model gets local time, whether the window is active and whether History is
            // visible. The details timeline refreshes only while the window is active.
            _viewModel.Tick(DateTime.Now, IsActive, HistoryView.IsVisible);
            if (IsActive)
            {
                RefreshOpenDetailsTimeline();
            }
        };

        // Max(1, …) keeps zero or negative settings at one second: 0 gives 1 s, 5 gives 5 s.
        _timer.Interval = TimeSpan.FromSeconds(Math.Max(1, _viewModel.RefreshIntervalSeconds));
        // View-model changes drive three things: the timer interval, a timeline refresh after a
        // check completes, and moving focus into or out of the Steam import overlay.
        _viewModel.PropertyChanged += (_, e) =>
        {
            if (e.PropertyName == nameof(MainViewModel.RefreshIntervalSeconds))
            {
                _timer.Interval = TimeSpan.FromSeconds(Math.Max(1, _viewModel.RefreshIntervalSeconds));
            }
            if (e.PropertyName == nameof(MainViewModel.LastCheckCompletedUtc))
            {
                RefreshOpenDetailsTimeline();
            }
            if (e.PropertyName == nameof(MainViewModel.IsSteamImportOpen))
            {
                if (_viewModel.IsSteamImportOpen)
                {
                    // Focus is remembered before the overlay takes it. Moving focus inside is
                    // deferred to Input priority so the overlay is laid out first, and it is
                    // skipped if the overlay closed in the meantime.
                    SaveOverlayFocus();
                    Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input, new Action(() =>
                    {
                        if (!_viewModel.IsSteamImportOpen) return;
                        SteamImportOverlay.MoveFocus(new TraversalRequest(FocusNavigationDirection.Next));
                    }));
                }
                else
                {
                    RestoreOverlayFocus();
                }
            }
        };

        _timer.Start();

        _recreatingUi = false;
        // With minimize-to-tray on, closing hides the window and shows the tray icon instead. This
        // is skipped during recreation so the old window really closes.
        Closing += (_, e) =>
        {
            if (_viewModel.MinimizeToTray && !_recreatingUi)
            {
                e.Cancel = true;
                Hide();
                if (_tray != null) _tray.Visible = true;
            }
        };
        // Teardown order matters: timers stop, the pending note is saved before the view model is
        // disposed, bounds are saved, and the app shuts down unless the window is being recreated.
        // The other Closed handlers below run in the order they were added.
        Closed += (_, _) =>
        {
            _timer.Stop();
            _detailsCooldownTimer?.Stop();
            FlushDetailsNote();
            _viewModel.Dispose();
            SaveWindowBounds();
            if (!_recreatingUi)
                Application.Current.Shutdown();
        };

        // The Dashboard button starts out as the active nav item.
        _activeNav = NavDashboard;
        // Bounds, the hotkey and the maximize hook all need the native handle, which exists from
        // SourceInitialized on. Bounds are restored again after loading finishes.
        SourceInitialized += (_, _) => RestoreWindowBounds();
        SourceInitialized += (_, _) => RegisterSteamGuardHotkey();
        Closed += (_, _) => UnregisterSteamGuardHotkey();
        SourceInitialized += (_, _) => RegisterMaximizeClamp();
        Closed += (_, _) => _maximizeClampSource?.RemoveHook(MaximizeClampWndProc);

        // Activation ticks at once with isActive true instead of waiting for the timer, and starts
        // a re-check of opened accounts without awaiting it.
        Activated += (_, _) =>
        {
            if (DataContext is not MainViewModel vm) return;
            vm.Tick(DateTime.Now, true, HistoryView.IsVisible);
            RefreshOpenDetailsTimeline();
            // Re-check opened accounts as soon as the window regains focus.
            _ = vm.RefreshOpenedAccountsAsync(false);
        };

        // The cooldown watch starts before the view model's data loads and picks up cards as they
        // appear.
        StartDetailsCooldownWatch();

        Loaded += async (_, _) =>
        {
            try
            {
                // A failed load is shown as a status message and does not stop the window. Bounds
                // are restored afterwards in every case.
                await _viewModel.LoadAsync();
            }
            catch (Exception ex)
            {
                _viewModel.StatusMessage = "Startup error: " + ex.Message;
            }
            RestoreWindowBounds();
        };
    }

    /// <summary>
    /// Plain cast of DataContext: null when it is null, and an InvalidCastException when it holds
    /// something other than a MainViewModel.
    /// </summary>
    private MainViewModel Vm => (MainViewModel)DataContext;

    /// <summary>
    /// Wheel events on a ComboBox over a page move its selection, which reads as
    /// page scrolling flipping accounts. Keep the combo for click/keyboard use
    /// and forward the wheel to the surrounding ScrollViewer.
    /// </summary>
    private void AccountComboBox_PreviewMouseWheel(object sender, MouseWheelEventArgs e)
    {
        // The wheel is left alone while the drop-down is open, so it can scroll the list, or when
        // another handler already took it. Marking it handled stops the selection change.
        if (sender is not ComboBox combo || combo.IsDropDownOpen || e.Handled) return;
        e.Handled = true;
        if (VisualTreeHelper.GetParent(combo) is not UIElement parent) return;
        // A new MouseWheel event is raised on the combo's visual parent and bubbles up to the
        // enclosing ScrollViewer, which scrolls the page instead.
        var forwarded = new MouseWheelEventArgs(e.MouseDevice, e.Timestamp, e.Delta)
        {
            RoutedEvent = UIElement.MouseWheelEvent,
        };
        parent.RaiseEvent(forwarded);
    }

    private void UnfreezeRenderTransform_Loaded(object? sender, RoutedEventArgs e)
    {
        // A frozen transform cannot be animated, so it is swapped for a modifiable clone when the
        // element loads, letting AnimatePageIn-style animations run on it.
        if (sender is FrameworkElement fe && fe.RenderTransform is Transform t && t.IsFrozen)
        {
            fe.RenderTransform = t.Clone();
        }
    }

    private void SetupTray()
    {
        // The tray icon is visible from the start. Open shows the window, restores it from
        // minimized and activates it, while Exit shuts the application down directly.
        _tray = new TrayIconService { Visible = true };
        _tray.OpenRequested += () =>
        {
            Show();
            if (WindowState == WindowState.Minimized) WindowState = WindowState.Normal;
            Activate();
        };
        _tray.ExitRequested += () => Application.Current.Shutdown();
        // Balloon timeout converts seconds to milliseconds: 5 gives 5000.
        _viewModel.ShowBalloon = (title, body) => _tray?.ShowBalloon(title, body, _viewModel.NotifyToastSeconds * 1000);
        // Lets the view model clear saved notification state when it removes an account.
        _viewModel.ForgetCooldownNotify = ForgetCooldownNotify;
        // Disposes this window's tray icon on close; a recreated window builds its own in its
        // constructor.
        Closed += (_, _) => _tray!.Dispose();
    }

    // ─── Event handlers ───────────────────────────────────────────────────────

    private static AccountCard? CardFrom(object sender)
    {
        // Returns the card from DataContext first and from Tag second; anything else yields null,
        // so handlers just return.
        if (sender is FrameworkElement fe)
        {
            if (fe.DataContext is AccountCard c) return c;
            // Opened context menus don't inherit the placement target's data
            // context: the card may ride the element's Tag instead.
            if (fe.Tag is AccountCard t) return t;
        }
        return null;
    }

    private void SetActiveNav(Button target)
    {
        // The previous button is reset only when it differs from the target, so clicking the
        // active button keeps its active style.
        if (_activeNav != null && _activeNav != target)
            _activeNav.Style = (Style)FindResource("NavItem");

        target.Style = (Style)FindResource("NavItemActive");
        _activeNav = target;
    }

    private void SetActiveNav(ShellPage page)
    {
        // Pages without a nav button, such as Details, leave the current highlight alone. A nav
        // page whose button cannot be found throws.
        if (!ShellNavigationMap.IsNavigationPage(page))
        {
            return;
        }

        var name = ShellNavigationMap.NavButtonName(page);
        var button = FindName(name) as Button;
        if (button is null)
        {
            throw new InvalidOperationException($"Missing navigation button '{name}'.");
        }
        SetActiveNav(button);
    }

    private void ShowPage(string page)
    {
        // Page keys that cannot be parsed are ignored.
        if (!ShellNavigationMap.TryParsePage(page, out var shellPage)) return;
        ShowPage(shellPage);
    }

    private void ShowPage(ShellPage page)
    {
        // wasOnDetails is read before any visibility changes, and previousPage comes from the last
        // non-details key; both feed the slide direction below.
        var onDetails = page == ShellPage.Details;
        var wasOnDetails = DetailsView.Visibility == Visibility.Visible;
        ShellNavigationMap.TryParsePage(_currentPage, out var previousPage);
        var pageKey = ShellNavigationMap.Key(page);
        // The map is rebuilt on each call. An unknown enum value throws before any view's
        // visibility is touched.
        var pages = new Dictionary<ShellPage, FrameworkElement>
        {
            [ShellPage.Dashboard]       = DashboardView,
            [ShellPage.Accounts]        = AccountsView,
            [ShellPage.History]         = HistoryView,
            [ShellPage.Confirmations]   = ConfirmationsView,
            [ShellPage.TradeOffers]     = TradeOffersView,
            [ShellPage.Authenticator]   = AuthenticatorView,
            [ShellPage.Cs2]             = Cs2View,
            [ShellPage.Settings]        = SettingsView,
            [ShellPage.Details]         = DetailsView,
        };

        if (!pages.TryGetValue(page, out var target))
        {
            throw new ArgumentOutOfRangeException(nameof(page), page, "Unknown shell page.");
        }

        // Only a page that was hidden animates, so showing the current page again does not slide
        // it.
        var shouldAnimateTarget = target.Visibility != Visibility.Visible;

        // Exactly one view ends up visible; every other view is collapsed.
        DashboardView.Visibility       = page == ShellPage.Dashboard ? Visibility.Visible : Visibility.Collapsed;
        AccountsView.Visibility        = page == ShellPage.Accounts ? Visibility.Visible : Visibility.Collapsed;
        HistoryView.Visibility         = page == ShellPage.History ? Visibility.Visible : Visibility.Collapsed;
        ConfirmationsView.Visibility   = page == ShellPage.Confirmations ? Visibility.Visible : Visibility.Collapsed;
        TradeOffersView.Visibility     = page == ShellPage.TradeOffers ? Visibility.Visible : Visibility.Collapsed;
        AuthenticatorView.Visibility   = page == ShellPage.Authenticator ? Visibility.Visible : Visibility.Collapsed;
        Cs2View.Visibility             = page == ShellPage.Cs2 ? Visibility.Visible : Visibility.Collapsed;
        SettingsView.Visibility        = page == ShellPage.Settings ? Visibility.Visible : Visibility.Collapsed;
        DetailsView.Visibility         = page == ShellPage.Details ? Visibility.Visible : Visibility.Collapsed;

        SyncViewModeRadios();
        if (page == ShellPage.Dashboard)
        {
            Vm.RefreshDashboardFilter();
        }

        // Entering History refreshes every account's clock, recomputes stats and reloads the
        // history account list.
        if (page == ShellPage.History)
        {
            foreach (var item in Vm.Accounts)
            {
                item.NotifyHistoryClock();
            }

            Vm.RefreshStats(true);
            Vm.RefreshHistoryAccounts();
        }

        if (page == ShellPage.Settings)
        {
            SyncRefreshRadios();
            SyncSteamRefreshRadios();
            SyncThemeRadios();
            SyncLanguageRadios();
        }

        // Confirmations and Trade Offers start their async loads without awaiting them, so
        // navigation does not wait on the network.
        if (page == ShellPage.Confirmations)
        {
            SyncRuleActionRadios();
            _ = Vm.OpenConfirmationsPageAsync();
        }

        if (page == ShellPage.TradeOffers)
        {
            _ = Vm.OpenTradeOffersPageAsync();
        }

        if (page == ShellPage.Authenticator)
        {
            Vm.OpenAuthenticatorPage();
        }

        if (page == ShellPage.Cs2)
        {
            Vm.OpenCs2Page();
        }

        // Details never overwrites _currentPage, so Back and the nav highlight still refer to the
        // page that opened it.
        if (!onDetails)
        {
            _currentPage = pageKey;
        }

        SetActiveNavigationMetadata(page);
        // The header shows the open account's name on Details when that name is not blank, and the
        // page's localized context text otherwise.
        Vm.ActivePage = page == ShellPage.Details && DetailsView.DataContext is AccountCard card
            && !string.IsNullOrWhiteSpace(card.Name)
            ? card.Name
            : PageContextFor(page);

        if (shouldAnimateTarget)
        {
            // Details slides in from 16 below. Leaving Details, or moving to a page earlier in
            // ShellPage order, slides from 10 above (-10); a later page slides from 10 below.
            var offset = onDetails ? 16 : (wasOnDetails || page < previousPage ? -10 : 10);
            AnimatePageIn(target, offset, false);
        }
    }

    private static string PageContextFor(ShellPage page)
        => Loc.Get(ShellNavigationMap.ContextResourceKey(page));

    private void SetActiveNavigationMetadata(ShellPage visiblePage)
    {
        // Accessibility status: ShellKeyboardRules picks the active nav page, and the scroll
        // viewer reports that page's context text.
        var activePage = ShellKeyboardRules.ActiveNavigationPage(visiblePage, _currentPage, _detailsReturnPage);
        NavRailScrollViewer.SetResourceReference(
            System.Windows.Automation.AutomationProperties.ItemStatusProperty,
            ShellNavigationMap.ContextResourceKey(activePage));

        foreach (var page in ShellNavigationMap.NavigationPages)
        {
            if (FindName(ShellNavigationMap.NavButtonName(page)) is not Button button)
            {
                continue;
            }

            // Only the active page's button carries the current-page status; every other button
            // has the property cleared.
            if (page == activePage)
            {
                button.SetResourceReference(
                    System.Windows.Automation.AutomationProperties.ItemStatusProperty,
                    ShellNavigationMap.CurrentPageStatusKey);
            }
            else
            {
                button.ClearValue(System.Windows.Automation.AutomationProperties.ItemStatusProperty);
            }
        }
    }

    /// <summary>
    /// Slides a page in from <paramref name="offset"/> (vertical by default) with a
    /// DoubleAnimation on a fresh TranslateTransform. Without client-area animation
    /// the page simply shows.
    /// </summary>
    private void AnimatePageIn(FrameworkElement? page, double offset = 6, bool horizontal = false)
    {
        // Works only on a visible page; a hidden or null page returns at once.
        if (page == null || page.Visibility != Visibility.Visible) return;

        // A second call while a slide is still running would otherwise leave the
        // earlier animation driving the transform.
        if (page.RenderTransform is TranslateTransform stale)
        {
            // BeginAnimation with null removes the earlier animation from each axis before
            // anything new starts.
            stale.BeginAnimation(TranslateTransform.XProperty, null);
            stale.BeginAnimation(TranslateTransform.YProperty, null);
        }

        // With system client-area animation off, the stale animation is already cleared and no
        // transform is set, so the page simply shows at rest.
        if (!SystemParameters.ClientAreaAnimation) return;

        var transform = new TranslateTransform();
        page.RenderTransform = transform;

        // Animates from offset to 0 over the DurationPageSlide resource or 190 ms, easing out.
        // FillBehavior.Stop releases the property afterwards, and the base value is already 0.
        var anim = new DoubleAnimation(offset, 0, AnimationDuration("DurationPageSlide", TimeSpan.FromMilliseconds(190)))
        {
            EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut },
            FillBehavior   = FillBehavior.Stop,
        };
        // Frame rate is capped by the FrameRateCap resource, or 60 when it is missing.
        Timeline.SetDesiredFrameRate(anim, AnimationFrameRate("FrameRateCap", 60));
        transform.BeginAnimation(horizontal ? TranslateTransform.XProperty : TranslateTransform.YProperty, anim);
    }

    /// <summary>
    /// The resource is used only when it is a Duration; anything else falls back.
    /// </summary>
    private static TimeSpan AnimationDuration(string key, TimeSpan fallback)
        => Application.Current?.TryFindResource(key) is Duration duration
            ? duration.TimeSpan
            : fallback;

    /// <summary>
    /// The resource is used only when it is an int; anything else falls back.
    /// </summary>
    private static int AnimationFrameRate(string key, int fallback)
        => Application.Current?.TryFindResource(key) is int rate ? rate : fallback;

    private void SyncRefreshRadios()
    {
        // Only 1, 2, 5 and 10 seconds have radios; any other value leaves all four unchecked.
        Ref1.IsChecked  = Vm.RefreshIntervalSeconds == 1;
        Ref2.IsChecked  = Vm.RefreshIntervalSeconds == 2;
        Ref5.IsChecked  = Vm.RefreshIntervalSeconds == 5;
        Ref10.IsChecked = Vm.RefreshIntervalSeconds == 10;
    }

    private void RefreshInterval_Click(object sender, RoutedEventArgs e)
    {
        // The radio's Tag holds the seconds. Non-numeric, zero or negative tags are ignored.
        if (sender is RadioButton rb && int.TryParse(rb.Tag?.ToString(), out var s) && s > 0)
            Vm.RefreshIntervalSeconds = s;
    }


    private void SteamRefreshInterval_Click(object sender, RoutedEventArgs e)
    {
        // Same parsing, but for the Steam auto-refresh period, passed through SetSteamAutoRefresh.
        if (sender is RadioButton rb && int.TryParse(rb.Tag?.ToString(), out var s) && s > 0)
            Vm.SetSteamAutoRefresh(s);
    }

    private void SyncRuleActionRadios()
    {
        // The two chips mirror NewRuleDeny, exactly one checked.
        RuleDenyChip.IsChecked = Vm.NewRuleDeny;
        RuleAllowChip.IsChecked = !Vm.NewRuleDeny;
    }

    private void NewRuleAction_Click(object sender, RoutedEventArgs e)
    {
        // Deny only when the Deny chip is checked; an unset chip means allow.
        Vm.NewRuleDeny = RuleDenyChip.IsChecked == true;
    }

    private async void ThemeOption_Click(object sender, RoutedEventArgs e)
    {
        // The theme name comes from the radio's Tag. A failed save is swallowed and the theme is
        // still applied, then the window is rebuilt.
        if (sender is not RadioButton rb || rb.Tag is not string theme) return;

        var settingsService = (SettingsService?)AppHost.GetService(typeof(SettingsService));
        var settings = settingsService!.Current;
        settings.Theme = theme;
        try { await settingsService.SaveAsync(settings); } catch { }

        var themeSvc = (ThemeService?)AppHost.GetService(typeof(ThemeService));
        themeSvc!.Apply(theme);
        RecreateWindow();
    }

    private void SyncLanguageRadios()
    {
        var lang = Loc.CurrentLanguage;
        // Each radio is checked when its language code equals the current one exactly; an unknown
        // code leaves all six unchecked.
        LangEn.IsChecked = lang == "en";
        LangFr.IsChecked = lang == "fr";
        LangAr.IsChecked = lang == "ar";
        LangEs.IsChecked = lang == "es";
        LangRu.IsChecked = lang == "ru";
        LangZh.IsChecked = lang == "zh";
    }

    private async void LanguageOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || rb.Tag is not string lang) return;
        // Choosing the current language does nothing, which avoids an unnecessary rebuild.
        if (lang == Loc.CurrentLanguage) return;

        var settingsService = (SettingsService?)AppHost.GetService(typeof(SettingsService));
        var settings = settingsService!.Current;
        settings.Language = lang;
        try { await settingsService.SaveAsync(settings); } catch { }

        // The new language is applied before the rebuild so the new window's lookups already use
        // it.
        Loc.Apply(lang);
        RecreateWindow();
    }

    private void RecreateWindow()
    {
        // Re-entry is ignored while a rebuild is running, and _recreatingUi stays true for this
        // window's Closing and Closed handlers.
        if (_recreatingUi) return;
        _recreatingUi = true;
        try
        {
            // The hotkey is released first, so the new window can register it when it is shown.
            UnregisterSteamGuardHotkey();
            var app = (App)Application.Current;
            // The new window registers its own services, tray icon and hotkey in its constructor
            // and on SourceInitialized. It becomes the application's main window before this one
            // closes.
            var newWindow = new MainWindow();
            app.MainWindow = newWindow;
            newWindow.Show();
            // Bounds are copied after Show, so this window's current size and position override
            // what the new window restored from settings.
            CopyCurrentBoundsTo(newWindow);
        }
        finally
        {
            // In the finally block the old timer stops and the window closes even if building the
            // new one throws.
            _timer.Stop();
            Close();
        }
    }

    // Restores the saved size and position, fitted to the work area of the monitor
    // it lands on; without a visible saved position the window is centred on the
    // primary work area.
    private void RestoreWindowBounds()
    {
        // Any failure, such as a missing settings service, falls through to centring on the
        // primary work area.
        try
        {
            var settingsService = (SettingsService?)AppHost.GetService(typeof(SettingsService));
            var settings        = settingsService!.Current;
            var width = Width;
            var height = Height;
            // The saved size is used only when both values are finite and positive. It is rounded
            // and raised to MinWidth/MinHeight: a saved 799.6 x 500 with minimums 900 x 600
            // becomes 900 x 600.
            if (settings.WindowWidth is { } savedWidth
                && settings.WindowHeight is { } savedHeight
                && double.IsFinite(savedWidth)
                && double.IsFinite(savedHeight)
                && savedWidth > 0
                && savedHeight > 0)
            {
                width = Math.Max(MinWidth, Math.Round(savedWidth));
                height = Math.Max(MinHeight, Math.Round(savedHeight));
            }
            // The saved position counts only when both coordinates are finite and at least 64 px
            // of the window would be on screen on each axis; see WindowBoundsVisible.
            var hasSavedPosition = settings.WindowLeft is { } l
                && settings.WindowTop is { } t
                && double.IsFinite(l)
                && double.IsFinite(t)
                && WindowBoundsVisible(l, t, width, height);
            var left = hasSavedPosition ? settings.WindowLeft!.Value : 0;
            var top = hasSavedPosition ? settings.WindowTop!.Value : 0;
            // Uses the work area of the monitor under the saved rectangle, or the primary work
            // area when there is no usable position.
            var work = hasSavedPosition
                ? WorkAreaFor(left, top, width, height)
                : SystemParameters.WorkArea;
            // WindowPlacement.FitNormalBounds fits the size and position into the chosen work area
            // while respecting the minimums.
            var bounds = WindowPlacement.FitNormalBounds(
                left, top, width, height,
                work.Left, work.Top, work.Right, work.Bottom,
                MinWidth, MinHeight);

            Width  = bounds.Width;
            Height = bounds.Height;
            if (hasSavedPosition)
            {
                Left = bounds.Left;
                Top = bounds.Top;
            }
            else
            {
                // Centring example: work area 1920 x 1040 at 0,0 and window 1200 x 800 give Left
                // 360 and Top 120.
                Left = work.Left + (work.Width  - Width)  / 2;
                Top  = work.Top  + (work.Height - Height) / 2;
            }

            // Maximized state is applied after the normal bounds, so un-maximizing returns to the
            // fitted rectangle.
            if (settings.WindowMaximized == true) WindowState = WindowState.Maximized;
            ResizeMode = ResizeMode.CanResizeWithGrip;
        }
        catch
        {
            CenterOnPrimaryScreen();
            ResizeMode = ResizeMode.CanResizeWithGrip;
        }
    }

    private void CenterOnPrimaryScreen()
    {
        // Fits the current size into the primary work area, then centres it the same way as above.
        var wa = SystemParameters.WorkArea;
        var bounds = WindowPlacement.FitNormalBounds(
            0, 0, Width, Height,
            wa.Left, wa.Top, wa.Right, wa.Bottom,
            MinWidth, MinHeight);

        Width  = bounds.Width;
        Height = bounds.Height;
        Left   = wa.Left + (wa.Width  - Width)  / 2;
        Top    = wa.Top  + (wa.Height - Height) / 2;
    }

    private static Rect WorkAreaFor(double left, double top, double width, double height)
    {
        // Rounds the rectangle to integers, asks for the nearest monitor, and returns its work
        // area as a Rect built from the right/bottom edges. If either call fails, the primary work
        // area is used.
        var rect = new NativeRect
        {
            Left = (int)Math.Round(left),
            Top = (int)Math.Round(top),
            Right = (int)Math.Round(left + width),
            Bottom = (int)Math.Round(top + height),
        };
        var monitor = MonitorFromRect(ref rect, MonitorDefaultToNearest);
        if (monitor == nint.Zero) return SystemParameters.WorkArea;

        var monitorInfo = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (!GetMonitorInfo(monitor, ref monitorInfo)) return SystemParameters.WorkArea;

        return new Rect(
            monitorInfo.Work.Left,
            monitorInfo.Work.Top,
            monitorInfo.Work.Right - monitorInfo.Work.Left,
            monitorInfo.Work.Bottom - monitorInfo.Work.Top);
    }

    private static bool WindowBoundsVisible(double left, double top, double width, double height)
    {
        // The window must overlap the virtual screen by more than 64 px on every side. Example:
        // virtual screen 0..1920 and Left 1900, so 1900 < 1856 fails and the window is centred
        // instead.
        const double visibleGrip = 64;
        var virtualLeft = SystemParameters.VirtualScreenLeft;
        var virtualTop = SystemParameters.VirtualScreenTop;
        var virtualRight = virtualLeft + SystemParameters.VirtualScreenWidth;
        var virtualBottom = virtualTop + SystemParameters.VirtualScreenHeight;
        var windowRight = left + width;
        var windowBottom = top + height;
        return windowRight > virtualLeft + visibleGrip
            && left < virtualRight - visibleGrip
            && windowBottom > virtualTop + visibleGrip
            && top < virtualBottom - visibleGrip;
    }

    // Persists the normal-state bounds and whether the window was maximized.
    private void SaveWindowBounds()
    {
        // Called from Closed. The save is started without awaiting it, and any exception is
        // swallowed.
        try
        {
            var settingsService = (SettingsService?)AppHost.GetService(typeof(SettingsService));
            var settings        = settingsService!.Current;
            var max = WindowState == WindowState.Maximized;
            var bounds = CurrentBounds();
            // Bounds are rounded to one decimal place before saving.
            settings.WindowWidth = Math.Round(bounds.Width, 1);
            settings.WindowHeight = Math.Round(bounds.Height, 1);
            settings.WindowLeft     = Math.Round(bounds.Left, 1);
            settings.WindowTop      = Math.Round(bounds.Top, 1);
            settings.WindowMaximized = max;
            _ = settingsService.SaveAsync(settings);
        }
        catch { }
    }

    /// <summary>
    /// When maximized, RestoreBounds is saved, so the next normal-state size is the one from before
    /// maximizing.
    /// </summary>
    private Rect CurrentBounds()
        => WindowPlacement.BoundsToPersist(
            WindowState == WindowState.Maximized,
            RestoreBounds,
            new Rect(Left, Top, Width, Height));

    private void CopyCurrentBoundsTo(MainWindow target)
    {
        // The target is first set to Normal so the bounds land on its normal state, then maximized
        // again if this window was maximized. Sizes are raised to the target's minimums.
        var wasMaximized = WindowState == WindowState.Maximized;
        var bounds = CurrentBounds();

        target.WindowState = WindowState.Normal;
        target.Width = Math.Max(bounds.Width, target.MinWidth);
        target.Height = Math.Max(bounds.Height, target.MinHeight);
        target.Left = bounds.Left;
        target.Top = bounds.Top;
        target.ResizeMode = ResizeMode.CanResizeWithGrip;
        if (wasMaximized)
            target.WindowState = WindowState.Maximized;
    }

    private void SyncThemeRadios()
    {
        // Theme names are compared exactly; an unknown stored name leaves all three unchecked.
        var settings = ((SettingsService?)AppHost.GetService(typeof(SettingsService)))!.Current;
        ThemeDark.IsChecked   = settings.Theme == "Dark";
        ThemeLight.IsChecked  = settings.Theme == "Light";
        ThemeSystem.IsChecked = settings.Theme == "System";
    }

    private void SyncViewModeRadios()
    {
        // Accounts and Dashboard share one view mode: 0 is grid and 1 is list.
        ViewModeGrid.IsChecked = Vm.AccountsViewMode == 0;
        ViewModeList.IsChecked = Vm.AccountsViewMode == 1;
        DashViewGrid.IsChecked = Vm.AccountsViewMode == 0;
        DashViewList.IsChecked = Vm.AccountsViewMode == 1;
    }

    private void ViewModeOption_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || rb.Tag is not string mode) return;
        // Any Tag other than "List" selects grid.
        Vm.AccountsViewMode = mode == "List" ? 1 : 0;
        SyncViewModeRadios();
    }

    private void DashboardFilter_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not RadioButton rb || rb.Tag is not string tag) return;
        // The Tag must parse as an int; otherwise the filter is left unchanged.
        if (int.TryParse(tag, out var filter))
            Vm.DashboardStatusFilter = filter;
    }

    private void SyncSteamRefreshRadios()
    {
        var settings = ((SettingsService?)AppHost.GetService(typeof(SettingsService)))!.Current;
        // Matches the stored Steam refresh period against the radios for 15, 30, 60, 120 and 300
        // seconds.
        SteamRef15.IsChecked = settings.RefreshSeconds == 15;
        SteamRef30.IsChecked = settings.RefreshSeconds == 30;
        SteamRef1m.IsChecked = settings.RefreshSeconds == 60;
        SteamRef2m.IsChecked = settings.RefreshSeconds == 120;
        SteamRef5m.IsChecked = settings.RefreshSeconds == 300;
    }

    // ─── Custom title bar ────────────────────────────────────────────────────

    private void TitleBarMin_Click(object sender, RoutedEventArgs e)
    {
        // With minimize-to-tray on, the minimize button hides the window and shows the tray icon
        // instead of minimizing.
        if (_viewModel.MinimizeToTray)
        {
            Hide();
            if (_tray != null) _tray.Visible = true;
        }
        else
        {
            SystemCommands.MinimizeWindow(this);
        }
    }

    private void TitleBarMax_Click(object sender, RoutedEventArgs e)
    {
        // Toggles between maximized and restored, then updates the button glyph to match the new
        // state.
        if (WindowState == WindowState.Maximized) SystemCommands.RestoreWindow(this);
        else                                      SystemCommands.MaximizeWindow(this);
        UpdateMaxGlyph();
    }

    private void TitleBarClose_Click(object sender, RoutedEventArgs e) => Close();

    private void UpdateMaxGlyph()
    {
        // Shows one glyph while maximized and another otherwise.
        if (MaxGlyph != null)
            MaxGlyph.Text = WindowState == WindowState.Maximized ? "\uE923" : "\uE922";
    }

    /// <summary>
    /// MaximizeWindow fills the bounds WM_GETMINMAXINFO defines, so the maximized
    /// bounds are clamped to the monitor's work area here.
    /// </summary>
    private void RegisterMaximizeClamp()
    {
        // Hooks the window procedure, which needs the native handle available from
        // SourceInitialized.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        if (source == null) return;
        source.AddHook(MaximizeClampWndProc);
        _maximizeClampSource = source;
    }

    private nint MaximizeClampWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Every other message passes through unhandled.
        if (msg != WmGetMinMaxInfo || lParam == nint.Zero) return nint.Zero;

        var monitor = MonitorFromWindow(hwnd, MonitorDefaultToNearest);
        if (monitor == nint.Zero) return nint.Zero;

        var monitorInfo = new NativeMonitorInfo { Size = Marshal.SizeOf<NativeMonitorInfo>() };
        if (!GetMonitorInfo(monitor, ref monitorInfo)) return nint.Zero;

        // Reads the structure from lParam and computes the maximized rectangle from the monitor
        // and work rectangles. It writes the result back and marks the message handled only when
        // the size is positive; otherwise the system default applies.
        var info = Marshal.PtrToStructure<NativeMinMaxInfo>(lParam);
        var bounds = WindowPlacement.MaximizedFor(
            monitorInfo.Monitor.Left, monitorInfo.Monitor.Top,
            monitorInfo.Monitor.Right, monitorInfo.Monitor.Bottom,
            monitorInfo.Work.Left, monitorInfo.Work.Top,
            monitorInfo.Work.Right, monitorInfo.Work.Bottom);
        if (bounds.Width > 0 && bounds.Height > 0)
        {
            info.MaxPosition.X = bounds.Left;
            info.MaxPosition.Y = bounds.Top;
            info.MaxSize.X = bounds.Width;
            info.MaxSize.Y = bounds.Height;
            Marshal.StructureToPtr(info, lParam, false);
            handled = true;
        }
        return nint.Zero;
    }

    // ─── Steam Guard hotkey ──────────────────────────────────────────────────

    private void RegisterSteamGuardHotkey()
    {
        // Hooks messages, remembers the handle, then registers Ctrl+Shift+G without repeat. The
        // return value is not checked, so a failed registration leaves the hook in place but
        // delivers no hotkey.
        var source = HwndSource.FromHwnd(new WindowInteropHelper(this).Handle);
        if (source == null) return;
        source.AddHook(GuardHotkeyWndProc);
        _guardHotkeyHandle = source.Handle;
        RegisterHotKey(_guardHotkeyHandle, GuardHotkeyId, ModControl | ModShift | ModNoRepeat, VkG);
    }

    private void UnregisterSteamGuardHotkey()
    {
        // Safe to call twice: after the first call the handle is zero and later calls return at
        // once.
        if (_guardHotkeyHandle == nint.Zero) return;
        UnregisterHotKey(_guardHotkeyHandle, GuardHotkeyId);
        _guardHotkeyHandle = nint.Zero;
    }

    private nint GuardHotkeyWndProc(nint hwnd, int msg, nint wParam, nint lParam, ref bool handled)
    {
        // Only this window's hotkey identifier is handled; other WM_HOTKEY messages pass on.
        if (msg == WmHotkey && wParam.ToInt32() == GuardHotkeyId)
        {
            CopyActiveGuardCode();
            handled = true;
        }
        return nint.Zero;
    }

    /// <summary>Copies the Steam Guard code of the account shown on the details page.</summary>
    private void CopyActiveGuardCode()
    {
        // Copies nothing unless the details page has a card and that account yields a non-empty
        // code.
        if (DetailsView.DataContext is not AccountCard card) return;
        var code = Vm.GetCurrentSteamGuardCode(card.SteamId);
        if (string.IsNullOrEmpty(code)) return;
        Clipboard.SetText(code);
        Vm.StatusMessage = Loc.Format("L10N_Main_GuardCopied", card.Name);
    }

    // ─── Navigation ──────────────────────────────────────────────────────────

    private void Nav_Click(object sender, RoutedEventArgs e)
    {
        // The button's Name must parse as a page; otherwise the click is ignored.
        if (sender is not Button btn || !ShellNavigationMap.TryParsePage(btn.Name, out var page))
        {
            return;
        }

        NavigateToPage(page);
    }

    /// <summary>
    /// Order: highlight the nav button, optionally close overlays, show the page, then move
    /// keyboard focus to its nav button.
    /// </summary>
    private void NavigateToPage(ShellPage page, bool closeOverlays = true)
    {
        SetActiveNav(page);
        if (closeOverlays)
        {
            CloseOverlays();
        }
        ShowPage(page);
        FocusNavigationButton(page);
    }

    private void FocusNavigationButton(ShellPage page)
    {
        if (!ShellNavigationMap.IsNavigationPage(page))
        {
            return;
        }

        if (FindName(ShellNavigationMap.NavButtonName(page)) is Button button)
        {
            button.Focus();
        }
    }

    /// <summary>
    /// Header shortcuts reuse Nav_Click with the matching nav button as sender, so its Name chooses
    /// the page.
    /// </summary>
    private void HeaderNotifications_Click(object sender, RoutedEventArgs e)
        => Nav_Click(NavConfirmations, e);

    private void HeaderSettings_Click(object sender, RoutedEventArgs e)
        => Nav_Click(NavSettings, e);

    private void SectionJump_Click(object sender, RoutedEventArgs e)
    {
        // The button's Tag holds the section element to scroll into view.
        if (sender is Button button && button.Tag is FrameworkElement target)
        {
            target.BringIntoView();
        }
    }

    private async void Cs2AccountPicker_SelectionChanged(object sender, SelectionChangedEventArgs e)
    {
        // Ignores selections that are not cards or that happen while the CS2 page is hidden.
        if (sender is not ComboBox { SelectedItem: AccountCard card } || _viewModel is null || !Cs2View.IsVisible)
        {
            return;
        }

        // Yielding at Background priority lets the selection binding update SelectedCs2Account
        // first. The load then runs only if this card is still the selection, so quick changes
        // skip intermediate cards.
        await Dispatcher.InvokeAsync(() => { }, System.Windows.Threading.DispatcherPriority.Background);
        if (Cs2View.IsVisible && ReferenceEquals(Vm.SelectedCs2Account, card))
        {
            await Vm.LoadSelectedCs2InventoryAsync(card);
        }
    }

    private void QuickInfoViewAll_Click(object sender, RoutedEventArgs e)
        => Nav_Click(NavSettings, e);

    private async void QuickUpdate_Click(object sender, RoutedEventArgs e)
    {
        await _viewModel.CheckForUpdateAsync(true, false);
    }

    private void CloseOverlays()
    {
        // Hides the add-account and both VAC overlays, then closes the Steam import, which also
        // clears its list and restores focus.
        AddAccountOverlay.Visibility = Visibility.Collapsed;
        AddVacOverlay.Visibility = Visibility.Collapsed;
        ExistingVacOverlay.Visibility = Visibility.Collapsed;
        CloseSteamImport();
    }

    private void Back_Click(object sender, RoutedEventArgs e)
    {
        // The back target depends on whether Details is visible, the last non-details page and the
        // stored details return page. Back leaves overlays open.
        var returnKey = ShellNavigationMap.ResolveBackTarget(
            DetailsView.Visibility == Visibility.Visible,
            _currentPage,
            _detailsReturnPage);
        if (!ShellNavigationMap.TryParsePage(returnKey, out var returnPage))
        {
            return;
        }

        NavigateToPage(returnPage, closeOverlays: false);
    }

    private void OpenDetails(AccountCard card)
    {
        // True only when the details page is already visible and bound to a different card, i.e.
        // the user is switching accounts.
        var wasOnDetails = DetailsView.IsVisible && !ReferenceEquals(DetailsView.DataContext, card);
        // The return page is captured before the new card is bound, so Back still goes to the page
        // that first opened details.
        _detailsReturnPage = ShellNavigationMap.CaptureDetailsReturnPage(_currentPage, _detailsReturnPage);
        DetailsView.DataContext = card;
        ShowPage(ShellPage.Details);    // animates the page itself when coming from another page
        // ShowPage does not animate an already visible page, so on an account switch only the body
        // slides in sideways.
        if (wasOnDetails)               // switching accounts on the details page
            AnimatePageIn(DetailsBody, 10, horizontal: true);

        // Lay out now so the responsive layout sees the real width.
        DetailsView.UpdateLayout();
        // After layout the responsive rules run, the More menu and edit panel close, and the
        // persona input is seeded from the card.
        ApplyDetailsResponsiveLayout();
        if (DetailsMoreButton != null) DetailsMoreButton.IsExpanded = false;
        if (DetailsEditPanel != null) DetailsEditPanel.Visibility = Visibility.Collapsed;
        card.SeedPersonaNameInput();
        UpdateDetailsNav(card);
        // Stats, community profile and scoreboard loads start without awaiting. A missing service
        // is passed as null or, for the scoreboard, skipped.
        var leetify = AppHost.GetService(typeof(LeetifyStatsService)) as LeetifyStatsService;
        _ = card.LoadStatsAsync(leetify);
        Vm.EnsureCommunityProfileAsync(card);

        if (AppHost.GetService(typeof(SteamPersonalGameDataService)) is SteamPersonalGameDataService steamScoreboard)
        {
            _ = card.LoadSteamScoreboardAsync(steamScoreboard, AppHost.GetService(typeof(AvatarCache)) as AvatarCache);
        }
    }

    private void OpenDetails_Click(object sender, MouseButtonEventArgs e)
    {
        // Clicks on buttons, text boxes, combos or links inside a card keep their own behaviour
        // instead of opening details.
        if (IsInteractiveAncestor(e.OriginalSource as DependencyObject)) return;
        if (sender is FrameworkElement fe && fe.DataContext is AccountCard card)
            OpenDetails(card);
    }

    private void CardDetailsButton_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement button && button.DataContext is AccountCard card)
            OpenDetails(card);
    }

    private static bool IsInteractiveAncestor(DependencyObject? source)
    {
        // Walks visual parents from the click source upwards; any interactive control on the way
        // counts.
        for (DependencyObject? current = source; current is not null; current = VisualTreeHelper.GetParent(current))
        {
            if (current is System.Windows.Controls.Primitives.ButtonBase
                or TextBox
                or ComboBox
                or Hyperlink) return true;
        }

        return false;
    }

    private async void ConnectSteam_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.ConnectSteamAsync(card);
    }

    private void RefreshSteam_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        // The Steam refresh is triggered without waiting, and the timeline refreshes right after.
        Vm.RefreshSteamNow(card);
        // Refresh the open details timeline right away.
        RefreshOpenDetailsTimeline();
    }

    private async void CardLaunch_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.LaunchCs2ForAccountAsync(card);
    }

    private async void CardCopyCode_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.CopyAccountValueAsync(card, AccountCopyKind.GuardCode);
    }

    private void CardKebab_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        // The menu opens above the button and is built per click so each item's closure captures
        // this card; copy actions start without awaiting.
        var menu = new ContextMenu { PlacementTarget = sender as UIElement, Placement = System.Windows.Controls.Primitives.PlacementMode.Top };
        var glyphBrush = TryFindResource("MutedTextBrush") as Brush;
        void Add(string key, string glyph, Action action)
        {
            var item = new MenuItem
            {
                Header = Loc.Get(key),
                Icon = new TextBlock
                {
                    Text = glyph,
                    FontFamily = new FontFamily("Segoe MDL2 Assets"),
                    FontSize = 11,
                    Foreground = glyphBrush,
                },
            };
            item.Click += (_, _) => action();
            menu.Items.Add(item);
        }
        Add("L10N_Copy_SteamId", "\uE8C8", () => Vm.CopySteamIdCommand.Execute(card));
        Add("L10N_Copy_ProfileUrl", "\uE71B", () => Vm.CopyAccountValueAsync(card, AccountCopyKind.ProfileUrl));
        Add("L10N_Copy_FriendCode", "\uE8FA", () => Vm.CopyAccountValueAsync(card, AccountCopyKind.FriendCode));
        Add("L10N_Copy_TradeLink", "\uE719", () => Vm.CopyAccountValueAsync(card, AccountCopyKind.TradeLink));
        // A separator splits the copy actions from the open-details item.
        menu.Items.Add(new Separator());
        Add("L10N_Btn_OpenDetails", "\uE76C", () => OpenDetails(card));
        menu.IsOpen = true;
    }

    private void SetPersona_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        // The rename starts from the card's PersonaNameInput and is not awaited.
        Vm.ChangePersonaNameAsync(card, card.PersonaNameInput);
    }

    private void RefreshCs2Level_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        Vm.RefreshCs2LevelCommand.Execute(card);
    }

    private async void EnableCs2Level_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.EnableCs2LevelCommand.ExecuteAsync(card);
    }

    private async void DisconnectSteam_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.DisconnectSteamAsync(card);
    }

    private async void ToggleSavedLogin_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.ToggleSavedSteamLoginCommand.ExecuteAsync(card);
    }

    private async void SwitchSteam_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.SwitchSteamCommand.ExecuteAsync(card);
    }

    private async void SetAccountTrust_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;

        // The Tag is parsed case-insensitively into a TrustLevel; unparseable tags do nothing.
        if (sender is FrameworkElement { Tag: string tag } && Enum.TryParse<TrustLevel>(tag, true, out var trust))
        {
            await Vm.SetAccountTrustAsync(card, trust);
        }
    }

    private async void SetAccountColor_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;

        if (sender is FrameworkElement { Tag: string tag })
        {
            // The colour tag is trimmed before being passed on.
            await Vm.SetAccountColorAsync(card, tag.Trim());
        }
    }

    private async void ToggleFavorite_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.ToggleAccountFavoriteAsync(card);
    }

    private async void SaveOrganizationText_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card is null) return;
        await Vm.SaveAccountOrganizationAsync(card);
        Vm.StatusMessage = Loc.Format("L10N_Main_OrganizationSaved", card.Name);
    }

    private void ToggleBulkSelect_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not CheckBox checkbox || checkbox.Tag is not AccountCard card) return;
        // The card comes from the checkbox's Tag. Unchecked or indeterminate deselects it.
        Vm.SetBulkSelection(card, checkbox.IsChecked == true);
    }

    private async void BulkTrust_Click(object sender, RoutedEventArgs e)
    {
        // The bulk trust level is parsed case-insensitively from the Tag; unparseable tags are
        // ignored.
        if (sender is FrameworkElement { Tag: string tag } &&
            Enum.TryParse<TrustLevel>(tag, true, out var trust))
        {
            await Vm.BulkTrustAsync(trust);
        }
    }

    private async void BulkColor_Click(object sender, RoutedEventArgs e)
    {
        if (sender is FrameworkElement { Tag: string tag })
        {
            // Applies the trimmed colour tag to the bulk selection.
            await Vm.BulkColorAsync(tag.Trim());
        }
    }

    private async void BulkFavorite_Click(object sender, RoutedEventArgs e)
    {
        await Vm.BulkToggleFavoriteAsync();
    }

    private async void BulkDelete_Click(object sender, RoutedEventArgs e)
    {
        await Vm.BulkDeleteAsync();
    }

    private void BulkClear_Click(object sender, RoutedEventArgs e)
    {
        Vm.ClearBulkSelection();
    }

    private async void ImportSteamGuard_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;

        // Prompts for a Steam Guard file, accepting .maFile or .json or any file.
        var dialog = new OpenFileDialog
        {
            Title = Loc.Get("L10N_Guard_ImportTitle"),
            Filter = "Steam Guard maFile (*.maFile;*.json)|*.maFile;*.json|All files|*.*",
        };
        if (dialog.ShowDialog(this) != true) return;

        string json;
        // A read failure is reported in the status bar; only successfully read text reaches the
        // view model.
        try { json = File.ReadAllText(dialog.FileName); }
        catch (Exception ex)
        {
            Vm.StatusMessage = $"Steam Guard import failed: {ex.Message}";
            return;
        }
        await Vm.ImportSteamGuardAsync(card, json);
    }

    private async void RemoveSteamGuard_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.RemoveSteamGuardAsync(card);
    }

    /// <summary>
    /// Copies this account's current Steam Guard code to the clipboard.
    /// </summary>
    private void CopySteamGuard_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;
        // Same copy as the hotkey, but for the card behind the clicked element instead of the open
        // details card.
        var code = Vm.GetCurrentSteamGuardCode(card.SteamId);
        if (string.IsNullOrEmpty(code)) return;
        Clipboard.SetText(code);
        Vm.StatusMessage = Loc.Format("L10N_Main_GuardCopied", card.Name);
    }

    private void SteamTab_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;
        if (sender is not FrameworkElement element || element.Tag is not string tab) return;
        // Clicking the already active tab does nothing, so its content does not slide in again.
        if (card.ActiveSteamTab == tab) return;
        card.ActiveSteamTab = tab;
        // Slide the new tab content in.
        AnimatePageIn(SteamTabContent, horizontal: false);
    }

    private void EditProfile_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;
        // Seeds the input from the card, closes the More menu, then shows the edit panel.
        card.SeedPersonaNameInput();
        if (DetailsMoreButton != null) DetailsMoreButton.IsExpanded = false;
        if (DetailsEditPanel != null) DetailsEditPanel.Visibility = Visibility.Visible;
    }

    private async void RefreshProfile_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.RefreshAccountProfileAsync(card);
    }

    // ─── Overlays ───────────────────────────────────────────────────────────

    // Element that had keyboard focus before an overlay opened; focus returns
    // there when the overlay closes.
    private IInputElement? _overlayFocusRestore;

    private void SaveOverlayFocus() => _overlayFocusRestore = Keyboard.FocusedElement;

    /// <summary>
    /// The saved element is cleared in every case. Focus returns at Input priority and only when
    /// the element is still visible.
    /// </summary>
    private void RestoreOverlayFocus()
    {
        var target = _overlayFocusRestore as UIElement;
        _overlayFocusRestore = null;
        if (target?.IsVisible == true)
        {
            Dispatcher.BeginInvoke(System.Windows.Threading.DispatcherPriority.Input,
                new Func<bool>(() => target.Focus()));
        }
    }

    private void OpenAddAccount_Click(object sender, RoutedEventArgs e)
    {
        // The URL box is prefilled from the view model and fully selected, so typing replaces it.
        SaveOverlayFocus();
        AddAccountUrlInput.Text = Vm.InputUrl;
        AddAccountOverlay.Visibility = Visibility.Visible;
        AddAccountUrlInput.Focus();
        AddAccountUrlInput.SelectAll();
    }

    private void CloseAddAccount_Click(object sender, RoutedEventArgs e)
    {
        AddAccountOverlay.Visibility = Visibility.Collapsed;
        RestoreOverlayFocus();
    }

    private async void ImportPreview_Click(object sender, RoutedEventArgs e)
        => await Vm.PreviewProfileCommand.ExecuteAsync(null);

    private async void UrlInput_KeyDown(object sender, KeyEventArgs e)
    {
        // Enter runs the preview and marks the key handled; other keys pass through.
        if (e.Key == Key.Enter)
        {
            await Vm.PreviewProfileCommand.ExecuteAsync(null);
            e.Handled = true;
        }
    }

    private async void ConfirmAddAccount_Click(object sender, RoutedEventArgs e)
    {
        await Vm.AddAccountCommand.ExecuteAsync(null);
        // The overlay closes only when no preview remains after adding, and stays open otherwise.
        if (!Vm.HasPreview)
            AddAccountOverlay.Visibility = Visibility.Collapsed;
    }

    private async void ImportFromSteam_Click(object sender, RoutedEventArgs e)
    {
        // Any exception from the local Steam import is swallowed here.
        try { await Vm.ImportFromSteamLocalAsync(); }
        catch { }
    }

    private void CloseSteamImport_Click(object sender, RoutedEventArgs e) => CloseSteamImport();

    private void CloseSteamImport()
    {
        // Closing the import also clears its account list and returns focus to where it was.
        Vm.IsSteamImportOpen = false;
        Vm.SteamImportAccounts.Clear();
        RestoreOverlayFocus();
    }

    private void OpenAddVac_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;
        // Remembers the card, clears the custom days box and saves focus before showing the
        // overlay.
        _dialogCard = card;
        CustomVacDays.Text = string.Empty;
        SaveOverlayFocus();
        AddVacOverlay.Visibility = Visibility.Visible;
    }

    private void CloseAddVac_Click(object sender, RoutedEventArgs e)
    {
        AddVacOverlay.Visibility = Visibility.Collapsed;
        RestoreOverlayFocus();
        _dialogCard = null;
    }

    private async void AddVacDuration_Click(object sender, RoutedEventArgs e)
    {
        if (_dialogCard == null) return;
        AddVacOverlay.Visibility = Visibility.Collapsed;
        // The card is taken and the field cleared before awaiting, so a second click finds null
        // and exits. Tags map "24h", "7d", "31d" and "181d" to levels 1 to 4; any other Tag just
        // closes the overlay.
        var card = _dialogCard;
        _dialogCard = null;
        switch ((sender as Button)?.Tag as string)
        {
            case "24h": await Vm.AddLevel1BanCommand.ExecuteAsync(card); break;
            case "7d":  await Vm.AddLevel2BanCommand.ExecuteAsync(card); break;
            case "31d": await Vm.AddLevel3BanCommand.ExecuteAsync(card); break;
            case "181d": await Vm.AddLevel4BanCommand.ExecuteAsync(card); break;
        }
    }

    private async void AddVacCustom_Click(object sender, RoutedEventArgs e)
    {
        if (_dialogCard == null) return;
        AddVacOverlay.Visibility = Visibility.Collapsed;
        var card = _dialogCard;
        _dialogCard = null;
        // Days are parsed with the current culture and must be positive: "2.5" gives 60 hours.
        // Invalid input only shows a message, and the overlay and card are already gone.
        if (double.TryParse(CustomVacDays.Text.Trim(), out var days) && days > 0)
            await Vm.AddCustomDurationBanCommand.ExecuteAsync(new CustomDurationInput(card, TimeSpan.FromDays(days)));
        else
            Vm.StatusMessage = Loc.Get("L10N_Main_EnterValidDuration");
    }

    private void OpenExistingVac_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;
        _dialogCard = card;
        // The overlay opens preset to level 3 with the remaining-days box prefilled and the custom
        // panel hidden.
        ExistingLevel3.IsChecked = true;
        ExistingCustomPanel.Visibility = Visibility.Collapsed;
        ExistingRemainingDays.Text = "11";
        ExistingCustomDays.Text = string.Empty;
        UpdateExistingDurationLabel();
        SaveOverlayFocus();
        ExistingVacOverlay.Visibility = Visibility.Visible;
    }

    private void ExistingLevelChanged(object sender, RoutedEventArgs e)
    {
        UpdateExistingDurationLabel();
        // The custom panel shows only while the custom level is checked.
        ExistingCustomPanel.Visibility = ExistingLevelCustom.IsChecked == true ? Visibility.Visible : Visibility.Collapsed;
    }

    private void UpdateExistingDurationLabel()
        => ExistingDurationLabel.Text = AccountCard.FormatDuration(ExistingDuration());

    private TimeSpan ExistingDuration()
    {
        // Returns the checked preset, or valid positive custom days. Anything else, including a
        // custom box that is empty or invalid, falls back to 31 days: custom "3" gives 3 days,
        // custom "" gives 31.
        if (ExistingLevel1.IsChecked == true) return TimeSpan.FromHours(24);
        if (ExistingLevel2.IsChecked == true) return TimeSpan.FromDays(7);
        if (ExistingLevel3.IsChecked == true) return TimeSpan.FromDays(31);
        if (ExistingLevel4.IsChecked == true) return TimeSpan.FromDays(181);
        if (ExistingLevelCustom.IsChecked == true && double.TryParse(ExistingCustomDays.Text.Trim(), out var days) && days > 0)
            return TimeSpan.FromDays(days);
        return TimeSpan.FromDays(31);
    }

    private async void ApplyExistingVac_Click(object sender, RoutedEventArgs e)
    {
        if (_dialogCard == null) return;
        var card = _dialogCard;
        // Remaining days are checked before the overlay closes, so a bad entry keeps it open with
        // the card still set.
        if (!double.TryParse(ExistingRemainingDays.Text.Trim(), out var remainingDays) || remainingDays <= 0)
        {
            Vm.StatusMessage = Loc.Get("L10N_Main_EnterValidRemaining");
            return;
        }
        ExistingVacOverlay.Visibility = Visibility.Collapsed;
        _dialogCard = null;
        // The end is local now plus the remaining days: 1.5 gives 36 hours from now.
        var end = DateTime.Now.Add(TimeSpan.FromDays(remainingDays));
        await Vm.AddExistingVacCommand.ExecuteAsync(new ExistingVacInput(card, ExistingDuration(), end));
    }

    private void CloseExistingVac_Click(object sender, RoutedEventArgs e)
    {
        ExistingVacOverlay.Visibility = Visibility.Collapsed;
        RestoreOverlayFocus();
        _dialogCard = null;
    }

    // ─── Quick actions ───────────────────────────────────────────────────────

    private void CopySteamId_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        Vm.CopySteamIdCommand.Execute(card);
        // The toast title is the literal "Copied" and the body is the localized label.
        ShowDetailsToast("Copied", Loc.Get("L10N_Copy_SteamId"));
    }

    private void CopyFriendCode_Click(object sender, RoutedEventArgs e)
    {
        // A blank friend code copies nothing and shows no toast.
        if (CardFrom(sender) is not { } card || string.IsNullOrWhiteSpace(card.SteamFriendCodeText)) return;
        Clipboard.SetText(card.SteamFriendCodeText);
        ShowDetailsToast("Copied", Loc.Get("L10N_Main_FriendCodeCopied"));
    }

    private void ClearAccountSearch_Click(object sender, RoutedEventArgs e)
    {
        // Clears the search and returns focus to the search box.
        Vm.AccountSearchText = string.Empty;
        if (AccountSearchBox != null) AccountSearchBox.Focus();
    }

    private void ToggleListGroup_Click(object sender, RoutedEventArgs e)
    {
        if (sender is not FrameworkElement fe || fe.Tag is not string groupKey) return;
        // The Tag names the list group to expand or collapse.
        Vm.ToggleListGroup(groupKey);
    }

    private async void ResetTimer_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.ResetTimerCommand.ExecuteAsync(card);
    }

    private async void RemoveActiveBan_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.RemoveActiveBanCommand.ExecuteAsync(card);
    }

    private async void ClearHistory_Click(object sender, RoutedEventArgs e)
    {
        if (CardFrom(sender) is not { } card) return;
        await Vm.ClearHistoryCommand.ExecuteAsync(card);
    }

    private async void DeleteAccount_Click(object sender, RoutedEventArgs e)
    {
        var card = CardFrom(sender);
        if (card == null) return;
        await Vm.DeleteAccountAsync(card, true);

        // If the deleted account was open on Details, the window navigates back using the same
        // sender.
        if (ReferenceEquals(DetailsView.DataContext, card))
            Back_Click(sender, new RoutedEventArgs());
    }

    // ─── Backdrop click closes overlays ──────────────────────────────────────

    private void Overlay_Backdrop_Click(object sender, MouseButtonEventArgs e)
    {
        // Only a click on the backdrop itself closes overlays; clicks that bubble up from overlay
        // content do not.
        if (e.Source == sender)
            CloseOverlays();
    }

    // ─── Hyperlink navigation ─────────────────────────────────────────────────

    private void OnRequestNavigate(object sender, RequestNavigateEventArgs e)
    {
        // Opens the link with the shell and marks the event handled either way. A launch failure
        // shows a status message.
        try { Process.Start(new ProcessStartInfo(e.Uri.AbsoluteUri) { UseShellExecute = true }); } catch { Vm.StatusMessage = Loc.Get("L10N_Main_ProfileUrlFailed"); }
        e.Handled = true;
    }

    // ─── Export / Import ──────────────────────────────────────────────────────

    private async void ExportBackup_Click(object sender, RoutedEventArgs e)
    {
        // The suggested file name carries a local timestamp. A missing backup service or a failed
        // export is reported in the status bar.
        Vm.StatusMessage = Loc.Get("L10N_Main_OpeningBackupDest");
        var dialog = new SaveFileDialog
        {
            Title = Loc.Get("L10N_Dialog_CreateBackup"),
            FileName = $"cs2monitor-backup-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            Filter = Loc.Format("L10N_Dialog_BackupFilter", "*.zip", "*.zip"),
            DefaultExt = ".zip",
            AddExtension = true,
        };

        if (dialog.ShowDialog(this) != true) return;

        try
        {
            var backupService = (BackupService?)AppHost.GetService(typeof(BackupService));
            if (backupService == null)
            {
                Vm.StatusMessage = Loc.Get("L10N_Main_BackupUnavailable");
                return;
            }
            await backupService.ExportAsync(dialog.FileName);
            Vm.StatusMessage = Loc.Format("L10N_Main_BackupSaved", dialog.FileName);
        }
        catch (Exception ex)
        {
            Vm.StatusMessage = Loc.Format("L10N_Main_BackupFailed", ex.Message);
        }
    }

    private async void RestoreBackup_Click(object sender, RoutedEventArgs e)
    {
        Vm.StatusMessage = Loc.Get("L10N_Main_OpeningRestoreDialog");
        var dialog = new OpenFileDialog
        {
            Title = Loc.Get("L10N_Dialog_RestoreBackup"),
            Filter = Loc.Format("L10N_Dialog_RestoreFilter", "*.zip", "*.zip", "*.*", "*.*"),
            CheckFileExists = true,
        };

        // Cancelling the dialog stops here. The warning prompt appears only when
        // ConfirmActionsEnabled is on, and anything but Yes cancels.
        if (dialog.ShowDialog(this) != true) return;

        if (Vm.ConfirmActionsEnabled && MessageBox.Show(
            Loc.Get("L10N_Main_RestorePrompt"),
            Loc.Get("L10N_Main_RestoreBackupCaption"),
            MessageBoxButton.YesNo,
            MessageBoxImage.Warning) != MessageBoxResult.Yes) return;

        try
        {
            var backupService = (BackupService?)AppHost.GetService(typeof(BackupService));
            if (backupService == null)
            {
                Vm.StatusMessage = Loc.Get("L10N_Main_BackupUnavailable");
                return;
            }
            // After importing, the view model reloads everything so the window shows the restored
            // data.
            await backupService.ImportAsync(dialog.FileName);
            await Vm.LoadAsync();
            Vm.StatusMessage = Loc.Format("L10N_Main_RestoreDone", dialog.FileName);
        }
        catch (Exception ex)
        {
            Vm.StatusMessage = Loc.Format("L10N_Main_RestoreFailed", ex.Message);
        }
    }

    // ─── Keyboard shortcut interception ──────────────────────────────────────

    protected override void OnPreviewKeyDown(KeyEventArgs e)
    {
        // Runs the base handler and skips keys already handled. Then it tries the admin shortcut,
        // page shortcuts and Escape, in that order.
        base.OnPreviewKeyDown(e);
        if (e.Handled) return;
        if (TryHandleAdminShortcut(e) || TryHandlePageShortcut(e))
            return;

        TryHandleEscape(e);
    }

    private bool TryHandleAdminShortcut(KeyEventArgs e)
    {
        // Only the A key with the modifiers ShellKeyboardRules reserves opens the admin login.
        if (e.Key != Key.A || !ShellKeyboardRules.IsReservedShortcut(e.Key, e.KeyboardDevice.Modifiers))
            return false;

        e.Handled = true;
        ShowAdminLoginWindow();
        return true;
    }

    private bool TryHandlePageShortcut(KeyEventArgs e)
    {
        if (ShellKeyboardRules.TryPageShortcut(e.Key, e.KeyboardDevice.Modifiers, out var page) == false)
            return false;
        // Page shortcuts are ignored while a text entry has focus, so typing those keys into a
        // field still works.
        if (HasTextEntryFocus())
            return false;

        e.Handled = true;
        NavigateToPage(page);
        return true;
    }

    private static bool HasTextEntryFocus()
    {
        if (Keyboard.FocusedElement is not DependencyObject focused)
            return false;

        // Walks visual parents, falling back to logical parents when there is no visual one. An
        // editable ComboBox counts as text entry.
        for (DependencyObject? current = focused; current is not null;
             current = VisualTreeHelper.GetParent(current) ?? LogicalTreeHelper.GetParent(current))
        {
            if (ShellKeyboardRules.IsTextEntry(current.GetType(), current is ComboBox { IsEditable: true }))
                return true;
        }
        return false;
    }

    private bool TryHandleEscape(KeyEventArgs e)
    {
        // Only Escape without modifiers is handled. ShellKeyboardRules chooses between closing an
        // overlay and leaving Details.
        if (e.Key != Key.Escape || e.KeyboardDevice.Modifiers != ModifierKeys.None)
            return false;

        var action = ShellKeyboardRules.ResolveEscape(
            HasOpenOverlay(),
            DetailsView.Visibility == Visibility.Visible);
        switch (action)
        {
            // If the rule says close an overlay but none closes, the when clause fails and Escape
            // is left unhandled.
            case ShellEscapeAction.CloseOverlay when CloseTopmostOverlay():
                e.Handled = true;
                return true;

            case ShellEscapeAction.CloseDetails:
                e.Handled = true;
                Back_Click(this, new RoutedEventArgs());
                return true;

            default:
                return false;
        }
    }

    /// <summary>
    /// True when any overlay in the Escape priority list is open.
    /// </summary>
    private bool HasOpenOverlay()
        => ShellKeyboardRules.EscapeOverlayPriority.Any(IsOverlayOpen);

    private bool IsOverlayOpen(ShellOverlay overlay)
    {
        // The Steam import overlay is tracked by the view-model flag; every other overlay by the
        // visibility of its named element.
        if (overlay == ShellOverlay.SteamImport)
        {
            return Vm.IsSteamImportOpen;
        }

        var name = ShellKeyboardRules.OverlayElementNames[overlay];
        return FindName(name) is UIElement element && element.Visibility == Visibility.Visible;
    }

    private bool CloseTopmostOverlay()
    {
        // Closes only the first open overlay in priority order, so each Escape press closes one
        // overlay.
        foreach (var overlay in ShellKeyboardRules.EscapeOverlayPriority)
        {
            if (!IsOverlayOpen(overlay)) continue;
            switch (overlay)
            {
                case ShellOverlay.ExistingVac:
                    CloseExistingVac_Click(this, new RoutedEventArgs());
                    return true;
                case ShellOverlay.AddVac:
                    CloseAddVac_Click(this, new RoutedEventArgs());
                    return true;
                case ShellOverlay.SteamImport:
                    CloseSteamImport_Click(this, new RoutedEventArgs());
                    return true;
                case ShellOverlay.AddAccount:
                    CloseAddAccount_Click(this, new RoutedEventArgs());
                    return true;
            }
        }

        return false;
    }

    private void ShowAdminLoginWindow()
    {
        // Does nothing without a license service; a successful admin login is reported in the
        // status bar.
        var license = AppHost.GetService(typeof(LicenseService)) as LicenseService;
        if (license == null) return;

        var loginWindow = new AdminLoginWindow(license);
        if (loginWindow.ShowDialog() == true)
            Vm.StatusMessage = Loc.Get("L10N_Main_AdminGranted");
    }

    // ─── Nested types ────────────────────────────────────────────────────────

    private sealed class CooldownNotifyEntry
    {
        /// <summary>
        /// Per-account saved state. Enabled is the toggle, EndUtc the last known cooldown end, and
        /// NotifiedEndUtc the end already announced; when it equals EndUtc the toast is done.
        /// Persona is the name shown in toasts.
        /// </summary>
        public bool Enabled { get; set; }
        public DateTime? EndUtc { get; set; }
        public DateTime? NotifiedEndUtc { get; set; }
        public string Persona { get; set; } = string.Empty;
    }

    private struct NativeMinMaxInfo
    {
        /// <summary>
        /// Mirrors the Win32 MINMAXINFO layout of five points; the field order must match for
        /// marshalling.
        /// </summary>
        public NativePoint Reserved;
        public NativePoint MaxSize;
        public NativePoint MaxPosition;
        public NativePoint MinTrackSize;
        public NativePoint MaxTrackSize;
    }

    private struct NativeMonitorInfo
    {
        /// <summary>
        /// Mirrors MONITORINFO. Size must be set to the structure's size before GetMonitorInfo;
        /// Monitor is the full monitor rectangle and Work its work area.
        /// </summary>
        public int Size;
        public NativeRect Monitor;
        public NativeRect Work;
        public int Flags;
    }

    private struct NativePoint
    {
        /// <summary>
        /// Mirrors the Win32 POINT, used here for sizes and positions.
        /// </summary>
        public int X;
        public int Y;
    }

    private struct NativeRect
    {
        /// <summary>
        /// Mirrors the Win32 RECT with left, top, right and bottom edges; widths come from right
        /// minus left.
        /// </summary>
        public int Left;
        public int Top;
        public int Right;
        public int Bottom;
    }
}
