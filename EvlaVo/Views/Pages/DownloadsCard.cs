/*
 * Shows a card of download rows built from BackgroundDownloads snapshots, filtered by an optional
 * key predicate and by whether stopped rows are wanted. While the card is loaded it listens to the
 * service's Changed event, and each raise queues a Refresh on the card's dispatcher. Refresh
 * rebuilds the row views only when the ordered key and stopped signature changes, then pushes
 * every snapshot row into its RowView. A RowView switches between a progress layout and a stopped
 * layout, and its button calls Cancel or Restart on the service by key.
 */
using Microsoft.UI;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using EvlaVo.Helpers;
using EvlaVo.Services.Transcription;
using static EvlaVo.Helpers.AppTheme;

namespace EvlaVo.Views.Pages;

/// A settings card listing the active background downloads, optionally filtered by key.
/// Rows update in place while activity continues; list movement is allowed only when the
/// actual row identity set changes. Stopped rows stay visible with a retry action and
/// their note unless the card was created without them; with no rows the card collapses.
internal sealed class DownloadsCard
{
    private readonly Func<string, bool>? _include;
    private readonly bool _showStopped;
    /// <summary>
    /// Shared between OnChanged, which can be raised from the service, and Refresh, which runs on
    /// the UI thread; volatile keeps each read current.
    /// </summary>
    private volatile bool _refreshQueued;
    /// <summary>
    /// Keeps a repeated Loaded from subscribing twice and an Unloaded from unsubscribing a handler
    /// that was never added.
    /// </summary>
    private bool _attached;
    private readonly StackPanel _rows = new() { Spacing = 14 };
    /// <summary>
    /// Maps each row key to its view, comparing keys without regard to case.
    /// </summary>
    private readonly Dictionary<string, RowView> _views = new(StringComparer.OrdinalIgnoreCase);
    /// <summary>
    /// Signature of the row set the views were last built for. It starts empty, so an empty
    /// snapshot changes nothing and the first non-empty one builds views.
    /// </summary>
    private string _layout = "";

    public Border Element { get; }

    internal DownloadsCard(string? title, Func<string, bool>? include = null, bool showStopped = true)
    {
        _include = include;
        _showStopped = showStopped;
        var stack = new StackPanel { Spacing = 10 };
        if (title is not null)
            stack.Children.Add(new TextBlock
            {
                Text = title,
                FontSize = 15,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Brush(TextPrimary),
            });
        stack.Children.Add(_rows);
        Element = CreateCard(stack, 20);
        Element.Visibility = Visibility.Collapsed;
        // Loaded can fire again after the card is re-added, so it subscribes again and refreshes
        // at once to catch changes made while detached.
        Element.Loaded += (_, _) => { if (!_attached) { BackgroundDownloads.Instance.Changed += OnChanged; _attached = true; } Refresh(); };
        Element.Unloaded += (_, _) => { if (_attached) { BackgroundDownloads.Instance.Changed -= OnChanged; _attached = false; } };
    }

    // Coalesces change notifications: at most one refresh is queued on the UI thread at a time.
    private void OnChanged()
    {
        if (_refreshQueued) return;          // a refresh is already on its way; two would only redo the work
        _refreshQueued = true;
        if (!Element.DispatcherQueue.TryEnqueue(Refresh))
            _refreshQueued = false;          // never scheduled: let the next raise try again
    }

    private void Refresh()
    {
        // Cleared before the snapshot is read, so a change raised during this refresh queues
        // another pass instead of being dropped.
        _refreshQueued = false;
        var rows = BackgroundDownloads.Instance.Snapshot()
            .Where(r => (_showStopped || !r.Stopped) && (_include is null || _include(r.Key)))
            .ToList();
        // For example, A running and B stopped give "A:False|B:True". Progress ticks leave this
        // string alone, so views update in place; A stopping gives "A:True|B:True" and rebuilds.
        string layout = string.Join("|", rows.Select(r => $"{r.Key}:{r.Stopped}"));
        if (layout != _layout)
        {
            _layout = layout;
            _rows.Children.Clear();
            _views.Clear();
            foreach (var r in rows)
            {
                var v = new RowView();
                _views[r.Key] = v;
                _rows.Children.Add(v.Root);
            }
        }
        // Every key has a view here: an unchanged signature means the same keys in the same order
        // as when the views were built.
        foreach (var r in rows) _views[r.Key].Show(r);
        // With no matching rows the whole card collapses, title included.
        Element.Visibility = rows.Count > 0 ? Visibility.Visible : Visibility.Collapsed;
    }

    private sealed class RowView
    {
        private readonly TextBlock _title;
        private readonly ProgressBar _bar;
        private readonly TextBlock _detail;
        private readonly ActionToggleButton _button;
        /// <summary>
        /// Latest snapshot row, null until the first Show; the click handler reads it to find which
        /// key to act on.
        /// </summary>
        private DownloadRow? _row;

        internal RowView()
        {
            _title = new TextBlock
            {
                FontSize = 14,
                FontWeight = Microsoft.UI.Text.FontWeights.SemiBold,
                Foreground = Brush(TextPrimary),
                TextTrimming = TextTrimming.CharacterEllipsis,
            };
            _bar = new ProgressBar
            {
                Minimum = 0,
                Maximum = 1,
                Height = 6,
                CornerRadius = new CornerRadius(3),
                Foreground = Brush(AccentBlueText),
                Background = Brush(ColorHelper.FromArgb(40, 142, 142, 147)),
                Margin = new Thickness(0, 6, 0, 4),
            };
            _detail = new TextBlock
            {
                FontSize = 12,
                Foreground = Brush(SubtleText),
                TextWrapping = TextWrapping.Wrap,
            };
            _button = CreateActionToggleButton("Download", "Cancel", isPill: true);
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(_title);
            text.Children.Add(_bar);
            text.Children.Add(_detail);
            _button.Element.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_button.Element, 1);
            Root = new Grid { ColumnSpacing = 16 };
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            Root.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            Root.Children.Add(text);
            Root.Children.Add(_button.Element);
            _button.Element.Click += (_, _) =>
            {
                // Copied once, so one click acts on a single row even if Show replaces it
                // meanwhile.
                var row = _row;
                if (row is null) return;                 // not yet shown
                // The cancel state is shown only for running rows, so any other tap is on a
                // stopped row and restarts it.
                if (_button.IsCancelling)
                {                                         // freshly started: ignore tap noise
                    // Time since the row started, taken as a difference of TickCount64
                    // milliseconds.
                    var elapsed = TimeSpan.FromMilliseconds(Environment.TickCount64 - row.StartedTicks);
                    // The cancel goes through only if CancelTapIsArmed accepts the elapsed time
                    // against a window derived from the system double-click time; otherwise the
                    // tap does nothing.
                    if (ActionToggleCore.CancelTapIsArmed(elapsed, ActionToggleCore.ArmingWindow(NativeInterop.GetDoubleClickTime())))
                        BackgroundDownloads.Instance.Cancel(row.Key);
                }
                else BackgroundDownloads.Instance.Restart(row.Key);
            };
        }

        internal Grid Root { get; }

        internal void Show(DownloadRow row)
        {
            _row = row;
            Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_bar, row.DisplayName + " download");   // assistive tech otherwise announces only the bare percentage
            // With TotalBytes set, a row named "Model" reads "Model · " plus the formatted size;
            // without it, the name alone.
            _title.Text = row.TotalBytes is { } total
                ? row.DisplayName + " · " + DownloadProgressText.Size(total)
                : row.DisplayName;
            if (row.Stopped)
            {
                _bar.Visibility = Visibility.Collapsed;
                // A stopped row without a note shows an empty detail line.
                _detail.Text = row.Note ?? "";
                _button.ShowPrimary();
                _button.Element.Visibility = Visibility.Visible;
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_button.Element, "Download " + row.DisplayName);
            }
            else
            {
                _bar.Visibility = Visibility.Visible;
                _bar.Value = row.Fraction;
                _detail.Text = DownloadProgressText.Progress(row.Fraction, row.TotalBytes);
                _button.ShowCancel();
                // Running rows that cannot be cancelled keep their progress bar but hide the
                // button.
                _button.Element.Visibility = row.CanCancel ? Visibility.Visible : Visibility.Collapsed;
                Microsoft.UI.Xaml.Automation.AutomationProperties.SetName(_button.Element, "Cancel the " + row.DisplayName + " download");
            }
        }
    }
}
