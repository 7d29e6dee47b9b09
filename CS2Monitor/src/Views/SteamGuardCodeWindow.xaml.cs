using System.Windows;
using CS2Monitor.Localization;

namespace CS2Monitor.Views;

/// <summary>
/// Asks for the Steam Guard code from the account's authenticator when an automatic sign-in needs
/// one; the dialog result is true once a code was entered.
/// </summary>
public partial class SteamGuardCodeWindow : Window
{
    /// <summary>The code as typed, without surrounding spaces; null until submitted.</summary>
    public string? Code { get; private set; }

    public SteamGuardCodeWindow(string accountDisplayName)
    {
        InitializeComponent();
        Loc.ApplyFlowDirection(this);
        PromptText.Text = Loc.Format("L10N_GuardCode_Prompt", accountDisplayName);
    }

    private void Submit_Click(object sender, RoutedEventArgs e)
    {
        if (string.IsNullOrWhiteSpace(CodeInput.Text)) return;
        Code = CodeInput.Text.Trim();
        DialogResult = true;
    }
}
