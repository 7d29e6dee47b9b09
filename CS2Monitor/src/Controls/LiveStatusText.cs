using System.Windows;
using System.Windows.Automation;
using System.Windows.Automation.Peers;
using System.Windows.Controls;

namespace CS2Monitor.Controls;

/// <summary>
/// A status line whose new text is read out by screen readers: it is a live region, and every
/// change of <see cref="TextBlock.Text"/> tells the automation clients that the region changed.
/// </summary>
public sealed class LiveStatusText : TextBlock
{
    static LiveStatusText()
    {
        TextProperty.OverrideMetadata(typeof(LiveStatusText), new FrameworkPropertyMetadata(OnTextChanged));
    }

    public LiveStatusText()
    {
        AutomationProperties.SetLiveSetting(this, AutomationLiveSetting.Polite);
    }

    private static void OnTextChanged(DependencyObject d, DependencyPropertyChangedEventArgs e)
    {
        if (!AutomationPeer.ListenerExists(AutomationEvents.LiveRegionChanged))
            return;

        var element = (LiveStatusText)d;
        var peer = UIElementAutomationPeer.FromElement(element) ?? UIElementAutomationPeer.CreatePeerForElement(element);
        peer?.RaiseAutomationEvent(AutomationEvents.LiveRegionChanged);
    }
}
