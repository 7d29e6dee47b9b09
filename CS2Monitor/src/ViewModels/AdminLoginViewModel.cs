/*
 * Backs the admin login dialog. LoginCommand trims the entered key, rejects a blank one and checks
 * the rest through the license service. On success it closes the open AdminLoginWindow with a true
 * dialog result, while CancelCommand closes that window without setting one.
 */
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.Views;

namespace CS2Monitor.ViewModels;

public sealed class AdminLoginViewModel : ObservableObject
{
    private readonly LicenseService _licenseService;
    private string _password = "";
    private string _statusMessage = "";

    public string Password
    {
        get => _password;
        set => SetProperty(ref _password, value);
    }

    public string StatusMessage
    {
        get => _statusMessage;
        set => SetProperty(ref _statusMessage, value);
    }

    public RelayCommand LoginCommand { get; }
    public RelayCommand CancelCommand { get; }

    public AdminLoginViewModel(LicenseService licenseService)
    {
        _licenseService = licenseService;
        LoginCommand = new RelayCommand(OnLogin);
        CancelCommand = new RelayCommand(OnCancel);
    }

    private void OnLogin()
    {
        // The trimmed value is written back to Password, so the bound field shows exactly what
        // gets checked.
        Password = Password.Trim();
        if (string.IsNullOrWhiteSpace(Password))
        {
            StatusMessage = Loc.Get("L10N_Admin_EnterKey");
            return;
        }

        // The check is awaited synchronously, so the command returns only after the license
        // service answers.
        var granted = _licenseService.AdminAuthAsync(Password).GetAwaiter().GetResult();
        if (granted)
        {
            StatusMessage = Loc.Get("L10N_Main_AdminGranted");
            var win = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w is AdminLoginWindow);
            if (win != null)
            {
                // Setting DialogResult to true before closing is what tells the code that showed
                // the dialog that the login succeeded.
                win.DialogResult = true;
                win.Close();
            }
        }
        else
        {
            StatusMessage = Loc.Get("L10N_Admin_InvalidKey");
        }
    }

    private void OnCancel()
    {
        var win = Application.Current.Windows.OfType<Window>().FirstOrDefault(w => w is AdminLoginWindow);
        win?.Close();
    }
}
