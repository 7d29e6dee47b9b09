using System.Windows;
using CS2Monitor.Localization;

namespace CS2Monitor.Views;

/// <summary>
/// Asks for an account's Steam login name and password, so that an expired session can be signed in
/// again without the browser. The name comes filled in when it is known.
/// </summary>
public partial class SteamCredentialsWindow : Window
{
    /// <summary>True unless the user saved; closing the window any other way cancels.</summary>
    public bool Cancelled { get; private set; } = true;

    public string AccountName { get; private set; } = string.Empty;

    public string Password { get; private set; } = string.Empty;

    public SteamCredentialsWindow(string expectedAccountName)
    {
        InitializeComponent();
        Loc.ApplyFlowDirection(this);
        AccountNameInput.Text = expectedAccountName;
        Loaded += (_, _) =>
        {
            if (expectedAccountName.Length > 0) PasswordInput.Focus();
            else AccountNameInput.Focus();
        };
    }

    /// <summary>A PasswordBox keeps its text out of bindings, so the typed values are read here.</summary>
    private void Save_Click(object sender, RoutedEventArgs e)
    {
        AccountName = AccountNameInput.Text.Trim();
        Password = PasswordInput.Password;
        Cancelled = false;
        DialogResult = true;
    }
}
