using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;

namespace EvlaVo.Views.Pages;

/// <summary>One button that flips in place between its primary action and Cancel.</summary>
internal sealed class ActionToggleButton(string primary, string cancel, bool isPill)
{
    public Button Element { get; } = new() { Content = primary, MinWidth = 96, CornerRadius = new CornerRadius(isPill ? 16 : 4) };

    public bool IsCancelling { get; private set; }

    public void ShowPrimary()
    {
        IsCancelling = false;
        Element.Content = primary;
    }

    public void ShowCancel()
    {
        IsCancelling = true;
        Element.Content = cancel;
    }
}

internal static class ActionToggleCore
{
    // Cancel appears under the pointer right after a start tap; for one double-click time a tap
    // still belongs to the start gesture.
    public static TimeSpan ArmingWindow(uint doubleClickTimeMs) => TimeSpan.FromMilliseconds(doubleClickTimeMs);

    public static bool CancelTapIsArmed(TimeSpan sinceStart, TimeSpan armingWindow) => sinceStart >= armingWindow;
}
