using System.Runtime.InteropServices;
using System.Windows;
using System.Windows.Threading;

namespace CS2Monitor.Services;

/// <summary>
/// Puts account values on the clipboard. Secrets (logins, passwords, codes, trade links) are taken
/// off it again after a while, so they do not linger for whatever is pasted next.
/// </summary>
public static class ClipboardService
{
    /// <summary>
    /// Returns false when the clipboard could not be set, as when another program holds it open.
    /// A secret is cleared after <paramref name="autoClearSeconds"/> (0 = never), and only if the
    /// clipboard still holds it, so something the user copied since is left alone.
    /// </summary>
    public static bool Copy(string value, bool isSecret, int autoClearSeconds)
    {
        try
        {
            Clipboard.SetText(value);
        }
        catch (ExternalException)
        {
            return false;
        }

        if (isSecret && autoClearSeconds > 0)
        {
            var timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(autoClearSeconds) };
            timer.Tick += (_, _) =>
            {
                timer.Stop();
                try
                {
                    if (Clipboard.ContainsText() && Clipboard.GetText() == value)
                        Clipboard.Clear();
                }
                catch (ExternalException)
                {
                    // A clipboard held by another program at that moment keeps the value.
                }
            };
            timer.Start();
        }

        return true;
    }
}
