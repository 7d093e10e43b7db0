// Stand-in for H.NotifyIcon.WinUI's TaskbarIcon: the served H.NotifyIcon package's TrayIcon does the tray work.
using System.Drawing;
using System.Windows.Input;
using H.NotifyIcon.Core;
using H.NotifyIcon.EfficiencyMode;

namespace H.NotifyIcon;

public sealed class TaskbarIcon : IDisposable
{
    private readonly TrayIcon _tray = new();
    private Icon? _icon;

    public TaskbarIcon()
    {
        _tray.MessageWindow.MouseEventReceived += (_, e) => (e.MouseEvent switch
        {
            MouseEvent.IconLeftMouseUp => LeftClickCommand,
            MouseEvent.IconLeftDoubleClick => DoubleClickCommand,
            MouseEvent.IconRightMouseUp => RightClickCommand,
            _ => null,
        })?.Execute(null);
        // A restarted Explorer forgets every icon; this one adds itself again.
        // Raised inside the window procedure: a failed re-add must not escape into native code.
        _tray.MessageWindow.TaskbarCreated += (_, _) =>
        {
            _tray.TryRemove();
            try { _tray.Create(); }
            catch (InvalidOperationException) { }
        };
    }

    public string ToolTipText { get => _tray.ToolTip; set => _tray.ToolTip = value; }

    public Icon? Icon
    {
        get => _icon;
        set { _icon = value; _tray.Icon = value?.Handle ?? IntPtr.Zero; }
    }

    public ICommand? LeftClickCommand { get; set; }
    public ICommand? DoubleClickCommand { get; set; }
    public ICommand? RightClickCommand { get; set; }

    public bool IsCreated => _tray.IsCreated;

    public void ForceCreate(bool enablesEfficiencyMode = true)
    {
        _tray.Create();
        if (enablesEfficiencyMode) EfficiencyModeUtilities.SetEfficiencyMode(true);
    }

    public void Dispose() => _tray.Dispose();
}
