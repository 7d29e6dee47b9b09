using System.Windows;
using CS2Monitor.Localization;

namespace CS2Monitor.Views;

/// <summary>
/// Shows what a new version changes, so the user can read it before updating.
/// </summary>
public partial class ChangelogWindow : Window
{
    public ChangelogWindow(string version, string changelog)
    {
        InitializeComponent();
        Loc.ApplyFlowDirection(this);
        VersionRun.Text = version;
        ChangelogText.Text = changelog;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }
}
