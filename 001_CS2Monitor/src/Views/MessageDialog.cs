using System.Windows;

namespace CS2Monitor.Views;

/// <summary>
/// Modal message boxes for the view models, so they need not know how a box is owned.
/// </summary>
public static class MessageDialog
{
    /// <summary>
    /// Shows an information box with an OK button, over <paramref name="owner"/> when there is one.
    /// </summary>
    public static MessageBoxResult ShowInfo(string title, string message, Window? owner) =>
        owner is null
            ? MessageBox.Show(message, title, MessageBoxButton.OK, MessageBoxImage.Information)
            : MessageBox.Show(owner, message, title, MessageBoxButton.OK, MessageBoxImage.Information);
}
