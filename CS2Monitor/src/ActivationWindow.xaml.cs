using System;
using System.Windows;
using CS2Monitor.Contracts.Common;
using CS2Monitor.Services;

namespace CS2Monitor;

/// <summary>Shown when the stored license is missing or rejected by the server
/// (offline tampering, expiry, death). The license key IS the account: a brand-new
/// install activates it with the server right here and profiles/devices load after.</summary>
public partial class ActivationWindow : Window
{
    private readonly LicenseService _license;
    private bool _busy;

    /// <summary>
    /// The snapshot argument is accepted but not read here; only the reason picks the opening
    /// message.
    /// </summary>
    public ActivationWindow(LicenseService license, LicenseCheckResult reason, LicenseSnapshot snapshot)
    {
        _license = license;
        InitializeComponent();
        Localization.Loc.ApplyFlowDirection(this);
        StatusText.Text = ReasonMessage(reason);
    }

    /// <summary>
    /// Any result not listed, including Valid and NoCache, falls back to the generic no-licence
    /// message.
    /// </summary>
    private static string ReasonMessage(LicenseCheckResult reason) => reason switch
    {
        LicenseCheckResult.Expired => Localization.Loc.Get("L10N_Lic_Expired"),
        LicenseCheckResult.Suspended => Localization.Loc.Get("L10N_Lic_Suspended"),
        LicenseCheckResult.Revoked => Localization.Loc.Get("L10N_Lic_Revoked"),
        LicenseCheckResult.Kicked => Localization.Loc.Get("L10N_Lic_Kicked"),
        LicenseCheckResult.DeviceNotAuthorized => Localization.Loc.Get("L10N_Lic_DeviceNotAuthorized"),
        LicenseCheckResult.OfflineGraceExceeded => Localization.Loc.Get("L10N_Lic_OfflineGraceExceeded"),
        LicenseCheckResult.ServerUnavailable => Localization.Loc.Get("L10N_Lic_ServerUnavailable"),
        LicenseCheckResult.OfflineGraceValid => Localization.Loc.Get("L10N_Lic_OfflineGraceValid"),
        _ => Localization.Loc.Get("L10N_Lic_None")
    };

    private async void Activate_Click(object sender, RoutedEventArgs e)
    {
        // Guards against a second click or Enter press starting another activation while one is
        // still awaiting the server.
        if (_busy) return;
        _busy = true;
        ActivateButton.IsEnabled = false;
        StatusText.Text = Localization.Loc.Get("L10N_Activation_Contacting");

        var key = LicenseKey.Normalize(KeyInput.Text);
        // A key that fails normalisation never reaches the server, so the busy flag and button are
        // reset here because the finally block below is not entered.
        if (key is null)
        {
            StatusText.Text = Localization.Loc.Get("L10N_Activation_BadFormat");
            ActivateButton.IsEnabled = true;
            _busy = false;
            return;
        }

        try
        {
            // Blank or whitespace-only fields are sent as null rather than empty strings; anything
            // else is trimmed first.
            var nickname = string.IsNullOrWhiteSpace(NickInput.Text) ? null : NickInput.Text.Trim();
            var email = string.IsNullOrWhiteSpace(EmailInput.Text) ? null : EmailInput.Text.Trim();
            var response = await _license.ActivateAsync(key, Environment.MachineName, nickname, email: email);
            if (response.Code == Contracts.Models.LicenseResultCode.Ok)
            {
                // The key is stored only after the server answers Ok, so a rejected or failed
                // attempt leaves any previously stored key as it was.
                _license.StoreLicenseKey(key);
                DialogResult = true;
                Close();
                return;
            }

            // The server's own message is preferred; the localised fallback covers responses that
            // carry none.
            StatusText.Text = response.Message ?? Localization.Loc.Get("L10N_Lic_ActivationFailed");
        }
        catch (Exception ex)
        {
            StatusText.Text = Localization.Loc.Get("L10N_Activation_ServerUnreachable") + ex.Message;
        }
        finally
        {
            _busy = false;
            // After a successful activation the window has already closed, so the button is
            // re-enabled only while the window is still loaded.
            if (IsLoaded) ActivateButton.IsEnabled = true;
        }
    }

    private void Quit_Click(object sender, RoutedEventArgs e)
    {
        DialogResult = false;
        Close();
    }
}
