using System.Runtime.CompilerServices;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Serilog;

namespace EvlaVo.Helpers;

/// <summary>
/// Holds back changes to a combo's items while its drop-down is open (replacing them then closes
/// or corrupts the open list) and runs them, in order, once it closes.
/// </summary>
internal sealed class ComboDropDownGate
{
    private static readonly ConditionalWeakTable<ComboBox, ComboDropDownGate> s_gates = new();
    private readonly List<Action> _deferred = new();
    private bool _open;

    private ComboDropDownGate(ComboBox combo)
    {
        combo.DropDownOpened += (_, _) => _open = true;
        combo.DropDownClosed += (_, _) =>
        {
            _open = false;
            var pending = _deferred.ToList();
            _deferred.Clear();
            foreach (var action in pending) action();
        };
    }

    internal static ComboDropDownGate For(ComboBox combo) => s_gates.GetValue(combo, c => new ComboDropDownGate(c));

    internal static void Watch(IEnumerable<ComboBox?> combos)
    {
        foreach (var combo in combos) if (combo is not null) For(combo);
    }

    /// <summary>True when the action was deferred because the drop-down is open.</summary>
    internal bool TryDefer(Action action)
    {
        if (!_open) return false;
        _deferred.Add(action);
        return true;
    }

    /// <summary>Defers the action until none of the combos has its drop-down open.</summary>
    internal static bool TryDefer(Action action, IEnumerable<ComboBox> combos)
    {
        var open = combos.Select(For).FirstOrDefault(g => g._open);
        return open is not null && open.TryDefer(() => { if (!TryDefer(action, combos)) action(); });
    }
}

/// <summary>
/// A combo whose items are replaced can keep its selection yet show an empty selection box; the
/// guard notices that and selects the row again, with the owner's tracking suppressed.
/// </summary>
internal static class ComboSelectionBoxGuard
{
    internal static void Attach(ComboBox combo, string name, Func<IDisposable>? suppress)
    {
        // One repair per blank spell, so a box that stays blank cannot loop the guard.
        var repaired = false;
        void Check()
        {
            var state = Inspect(combo);
            if (state is not (ComboSelectionBoxState.LogicallyBlank or ComboSelectionBoxState.VisuallyBlank))
            {
                if (state != ComboSelectionBoxState.Unmeasured) repaired = false;
                return;
            }
            if (repaired) return;
            repaired = true;
            Log.Debug("Combo {Name} selection box {State}; selecting row {Index} again", name, state, combo.SelectedIndex);
            using (suppress?.Invoke())
            {
                var index = combo.SelectedIndex;
                combo.SelectedIndex = -1;
                combo.SelectedIndex = index;
            }
        }
        // Low priority runs the check after layout, when the box shows what it is going to show.
        combo.SelectionChanged += (_, _) => combo.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Check);
        combo.DropDownClosed += (_, _) => combo.DispatcherQueue.TryEnqueue(DispatcherQueuePriority.Low, Check);
    }

    internal static ComboSelectionBoxState Inspect(ComboBox combo)
    {
        if (combo.SelectedIndex < 0) return ComboSelectionBoxState.NoSelection;
        if (FindPresenter(combo) is not { } presenter) return ComboSelectionBoxState.Unmeasured;
        if (presenter.Content is null) return ComboSelectionBoxState.LogicallyBlank;
        return presenter.ActualWidth > 0 ? ComboSelectionBoxState.Rendered : ComboSelectionBoxState.VisuallyBlank;
    }

    private static ContentPresenter? FindPresenter(DependencyObject parent)
    {
        for (var i = 0; i < VisualTreeHelper.GetChildrenCount(parent); i++)
        {
            var child = VisualTreeHelper.GetChild(parent, i);
            if (child is ContentPresenter { Name: "ContentPresenter" } p) return p;
            if (FindPresenter(child) is { } found) return found;
        }
        return null;
    }
}

internal static class IndicatorComboRows
{
    /// <summary>The row to keep across a repopulate: the current one if there was one, else the fallback.</summary>
    internal static string? TagToCarry(bool hadCurrent, string? current, string? fallback) => hadCurrent ? current : fallback;
}

internal static class TextBoxLineEndings
{
    // A multi-line TextBox reports its line breaks as bare CR.
    internal static string ToLf(string text) => text.Replace("\r\n", "\n").Replace('\r', '\n');
}
