using System.Windows;
using CS2Monitor.Localization;
using CS2Monitor.Services;
using CS2Monitor.ViewModels;

namespace CS2Monitor.Views;

/// <summary>
/// Asks for the admin key and hands it to <see cref="AdminLoginViewModel"/>, which checks it with
/// the licence server and closes this window with a true result when it is granted.
/// </summary>
public partial class AdminLoginWindow : Window
{
    private readonly AdminLoginViewModel _viewModel;

    public AdminLoginWindow(LicenseService license)
    {
        _viewModel = new AdminLoginViewModel(license);
        DataContext = _viewModel;
        InitializeComponent();
        Loc.ApplyFlowDirection(this);
    }

    /// <summary>
    /// A PasswordBox keeps its text out of bindings, so each change is copied to the view model here.
    /// </summary>
    private void PasswordInput_PasswordChanged(object sender, RoutedEventArgs e)
    {
        _viewModel.Password = PasswordInput.Password;
    }
}
