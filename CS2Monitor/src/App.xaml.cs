using System;
using System.IO;
using System.Windows;
using CS2Monitor.Services;
using CS2Monitor.Services.Steam;
using CS2Monitor.ViewModels;

namespace CS2Monitor;

public partial class App : Application
{
    private MainViewModel? _mainVm;
    private System.Windows.Threading.DispatcherTimer? _updateTimer;

    protected override async void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);

        // Fatal-exception diagnostics: a crash that closes the app without a window
        // otherwise leaves no trace anywhere. Write every fatal exception (any thread,
        // including ones escaping the async-void startup) to a diagnostic log.
        AppDomain.CurrentDomain.UnhandledException += (_, ex) => Trace($"UHE: {ex.ExceptionObject}");
        // Marking dispatcher exceptions as handled keeps the app running after a UI-thread fault
        // instead of terminating; the exception is only logged.
        DispatcherUnhandledException += (s, ex) => { Trace($"DISPATCH: {ex.Exception}"); ex.Handled = true; };
        Exit += (_, _) =>
        {
            Trace("APP Exit event");
            (AppHost.GetService(typeof(LicenseHubClient)) as LicenseHubClient)?.Stop();
            (AppHost.GetService(typeof(SteamAccountService)) as SteamAccountService)?.Stop();
        };
        SessionEnding += (_, _) => Trace("APP SessionEnding event");
        // A throwaway LicenseService is created because the container is not built yet; this only
        // logs whether a key is already stored.
        Trace($"startup begin (storedKey={new LicenseService(null, null).GetStoredLicenseKey() != null})");

        AppHost.Build();

        var settings = (SettingsService)AppHost.GetService(typeof(SettingsService))!;
        // A settings load failure is swallowed so startup continues with whatever defaults Current
        // holds.
        try { await settings.LoadAsync(); } catch { }
        ((ThemeService)AppHost.GetService(typeof(ThemeService))!).Apply(settings.Current.Theme);
        Localization.Loc.Apply(settings.Current.Language);
        var license = (LicenseService)AppHost.GetService(typeof(LicenseService))!;
        var updater = (UpdaterService)AppHost.GetService(typeof(UpdaterService))!;

        // Kick from the admin panel revokes from ANY screen (activation window or
        // main window) — force the key re-entry immediately.
        license.Kicked += message => Dispatcher.Invoke(() => HandleKicked(message));
        // The admin removed/revoked the profile: stop collection, drop the key,
        // make them prove their key again from zero.
        license.Revoked += message => Dispatcher.Invoke(() => HandleLicenseRemoved(message));
        // Suspended profiles must not keep running from a cached snapshot when the
        // background heartbeat later reports the state.
        license.Suspended += message => Dispatcher.Invoke(() => HandleTerminal(message, Localization.Loc.Get("L10N_Lic_SuspendedTitle")));
        license.DeviceNotAuthorized += message => Dispatcher.Invoke(() => HandleDeviceNotAuthorized(message));
        license.Expired += message => Dispatcher.Invoke(() => HandleTerminal(message, "License expired"));
        license.VerificationRequired += message => Dispatcher.Invoke(() => HandleTerminal(message, Localization.Loc.Get("L10N_Activation_Contacting")));
        license.StatusRefreshed += snapshot => Dispatcher.Invoke(() => _mainVm?.ApplyLicenseStatus(snapshot));

        // Runs before validation so a half-applied update is settled before licensing code
        // executes.
        ReconcilePendingUpdate(updater);

        // Licence-first flow: validate before any collection starts.
        var (result, snapshot) = await RunValidateAsync(license);

        // Offline grace admits the user only when no hosted server is in use; with a hosted server
        // an online Valid verdict is required.
        if (result == LicenseCheckResult.Valid
            || (!LicenseService.UsesHostedServer
                && result == LicenseCheckResult.OfflineGraceValid))
        {
            license.StartHeartbeat();
            StartRealtime();
            ShowMainWindow();
            return;
        }

        // With a hosted server, a cached grace result or no cache at all is shown as
        // ServerUnavailable so the activation window explains the real cause.
        if (LicenseService.UsesHostedServer &&
            result is LicenseCheckResult.OfflineGraceValid or LicenseCheckResult.NoCache)
            result = LicenseCheckResult.ServerUnavailable;

        if (result == LicenseCheckResult.Kicked)
        {
            ShowKickedThenShutdown(snapshot?.Key);
            return;
        }

        // Automatic recovery: if a mandatory update is pending, download and install
        // it now, with no extra user interaction.
        try { if (await updater.TryApplyMandatoryAsync()) { Shutdown(); return; } } catch { }

        // Activation path: on successful activation the heartbeat starts.
        var activation = new ActivationWindow(license, result, snapshot!);
        // The app uses explicit shutdown, so closing or cancelling this dialog must end the
        // process here or it would stay alive with no window.
        if (activation.ShowDialog() == true)
        {
            license.StartHeartbeat();
            StartRealtime();
            ShowMainWindow();
            Trace("activation branch: main window opened");
        }
        else
        {
            Shutdown();
        }
    }

    private void HandleKicked(string message)
    {
        Trace("EXIT kicked: " + message);
        MessageBox.Show(message, Localization.Loc.Get("L10N_Lic_KickedTitle"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        Shutdown();
    }

    private void HandleLicenseRemoved(string message)
    {
        ((LicenseService)AppHost.GetService(typeof(LicenseService))!).ClearStoredLicense();
        Trace("EXIT removed: " + message);
        MessageBox.Show(message, Localization.Loc.Get("L10N_Lic_RemovedTitle"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        Shutdown();
    }

    private void HandleTerminal(string message, string title)
    {
        Trace("EXIT " + title + ": " + message);
        MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Warning);
        Shutdown();
    }

    private void HandleDeviceNotAuthorized(string message)
    {
        ((LicenseService)AppHost.GetService(typeof(LicenseService))!).ClearStoredLicense();
        Trace("EXIT device-not-authorized: " + message);
        MessageBox.Show(message, Localization.Loc.Get("L10N_Lic_DeviceTitle"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        Shutdown();
    }

    private void ShowKickedThenShutdown(string? key)
    {
        Trace("EXIT kicked(shutdown)");
        MessageBox.Show(
            key == null
                ? Localization.Loc.Get("L10N_Lic_KickedNoKey")
                : Localization.Loc.Format("L10N_Lic_KickedKey", key),
            Localization.Loc.Get("L10N_Lic_KickedTitle"),
            MessageBoxButton.OK, MessageBoxImage.Warning);
        Shutdown();
    }

    /// <summary>Validates online first. If the server is slow, shows a tiny non-modal
    /// notice so the user knows why the app has not moved yet; the modal activation
    /// dialog still appears only when the server has a real verdict.</summary>
    private async System.Threading.Tasks.Task<(LicenseCheckResult Result, LicenseSnapshot? Snapshot)>
        RunValidateAsync(LicenseService license)
    {
        var validation = license.ValidateAsync(refreshSnapshot: true);
        Window? waiting = null;
        try
        {
            // The notice appears only if validation takes longer than 350 ms, so fast answers
            // never flash a window.
            if (await System.Threading.Tasks.Task.WhenAny(
                    validation, System.Threading.Tasks.Task.Delay(350)) != validation)
            {
                var body = new System.Windows.Controls.StackPanel { Margin = new Thickness(24) };
                body.Children.Add(new System.Windows.Controls.TextBlock
                {
                    Text = Localization.Loc.Get("L10N_Activation_Contacting"),
                    Margin = new Thickness(0, 0, 0, 12)
                });
                body.Children.Add(new System.Windows.Controls.ProgressBar
                {
                    IsIndeterminate = true,
                    Height = 4
                });

                waiting = new Window
                {
                    Title = "CS2Monitor",
                    Width = 365,
                    Height = 116,
                    Content = body,
                    ResizeMode = ResizeMode.NoResize,
                    WindowStartupLocation = WindowStartupLocation.CenterScreen
                };
                // If the user closes the notice while validation is pending, the whole app shuts
                // down.
                waiting.Closed += StopStartup;
                waiting.Show();
            }
            // Wait for the actual outcome; closing this notice shuts the app down.
            return await validation;
        }
        catch
        {
            // Any validation exception is treated as the server being unreachable, with the
            // locally cached snapshot passed on.
            return (LicenseCheckResult.ServerUnavailable, license.LoadSnapshot());
        }
        finally
        {
            if (waiting is not null)
            {
                // Unhooked before closing so this programmatic close does not trigger StopStartup
                // and shut the app down.
                waiting.Closed -= StopStartup;
                if (waiting.IsVisible) waiting.Close();
            }
        }
    }

    private void StopStartup(object? sender, EventArgs e)
    {
        Shutdown();
    }

    private static void ReconcilePendingUpdate(UpdaterService updater)
    {
        // A prior crash after replacing core files must restore the known-good
        // previous install before licensing/localization run.
        try { updater.HandlePendingOnStartupAsync().GetAwaiter().GetResult(); } catch { }
    }

    private void ShowMainWindow()
    {
        var window = new MainWindow();
        _mainVm = window.DataContext as MainViewModel;
        MainWindow = window;
        window.Show();
        StartUpdateCheck(window);
    }

    private void StartUpdateCheck(Window window)
    {
        // Guard so the check and timer are set up once even if the main window is shown more than
        // once.
        if (_updateTimer is not null) return;
        // Every start, then every 6 hours (catches fixes pushed mid-session).
        window.Dispatcher.BeginInvoke(new Action(() => _mainVm?.CheckForUpdateAsync(false, true)),
            System.Windows.Threading.DispatcherPriority.Background);
        _updateTimer = new System.Windows.Threading.DispatcherTimer { Interval = TimeSpan.FromHours(6) };
        _updateTimer.Tick += async (_, _) =>
        {
            if (_mainVm is not null) await _mainVm.CheckForUpdateAsync(false, true);
        };
        _updateTimer.Start();
        // The timer is stopped on exit so no tick fires during shutdown.
        Exit += (_, _) => _updateTimer?.Stop();
    }

    /// <summary>Open the persistent realtime connection the licence session is held on.</summary>
    private static void StartRealtime()
    {
        // A failure to start the realtime connection is ignored so the main window still opens.
        try
        {
            var hub = AppHost.GetService(typeof(LicenseHubClient)) as LicenseHubClient;
            hub?.Start();
        }
        catch { }
    }

    /// <summary>Append a timestamped line to diag.log in the local application data folder.
    /// Used to pinpoint where execution stops when the app dies with no window or UI error.</summary>
    public static void Trace(string message)
    {
        // Logging must never throw, since it runs inside crash handlers; every IO failure is
        // swallowed.
        try
        {
            var dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "CS2Monitor");
            Directory.CreateDirectory(dir);
            File.AppendAllText(Path.Combine(dir, "diag.log"), $"{DateTime.UtcNow:O} {message}{Environment.NewLine}");
        }
        catch { }
    }
}
