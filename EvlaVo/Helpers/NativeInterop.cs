using System.Runtime.InteropServices;
using System.Text;

namespace EvlaVo.Helpers;

internal static class NativeInterop
{
    internal delegate bool EnumWindowsProc(IntPtr hWnd, IntPtr lParam);
    internal delegate nint LowLevelKeyboardProc(int nCode, nint wParam, nint lParam);

    [StructLayout(LayoutKind.Sequential)]
    internal struct POINT { public int X, Y; }

    [StructLayout(LayoutKind.Sequential)]
    internal struct MSG
    {
        public nint hwnd;
        public uint message;
        public nint wParam, lParam;
        public uint time;
        public POINT pt;
        public uint lPrivate;
    }

    [StructLayout(LayoutKind.Sequential)]
    internal struct KBDLLHOOKSTRUCT
    {
        public uint vkCode, scanCode, flags, time;
        public UIntPtr dwExtraInfo;
    }

    internal enum PreferredAppMode { Default, AllowDark, ForceDark, ForceLight }

    internal const int SW_SHOW = 5, SW_RESTORE = 9, WH_KEYBOARD_LL = 13;
    internal const uint SWP_NOSIZE = 0x1, SWP_NOMOVE = 0x2, SWP_SHOWWINDOW = 0x40;
    internal const uint MF_STRING = 0x0, MF_SEPARATOR = 0x800;
    internal const uint TPM_LEFTALIGN = 0x0, TPM_BOTTOMALIGN = 0x20, TPM_NONOTIFY = 0x80, TPM_RETURNCMD = 0x100;
    internal const uint WM_QUIT = 0x12, PM_NOREMOVE = 0x0;
    internal static readonly IntPtr HWND_TOPMOST = -1, HWND_NOTOPMOST = -2;
    internal static readonly IntPtr DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2 = -4;

    private const string User32 = "user32.dll", Kernel32 = "kernel32.dll";

    [DllImport(User32)] internal static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("shell32.dll", CharSet = CharSet.Unicode)] internal static extern int SetCurrentProcessExplicitAppUserModelID(string appId);
    [DllImport(User32)] internal static extern bool EnumWindows(EnumWindowsProc callback, IntPtr lParam);
    [DllImport(User32, CharSet = CharSet.Unicode)] internal static extern int GetWindowTextLength(IntPtr hWnd);
    [DllImport(User32, CharSet = CharSet.Unicode)] internal static extern int GetWindowText(IntPtr hWnd, StringBuilder text, int maxCount);
    [DllImport(User32, CharSet = CharSet.Unicode)] internal static extern int GetClassName(IntPtr hWnd, StringBuilder className, int maxCount);
    [DllImport(User32)] internal static extern bool IsIconic(IntPtr hWnd);
    [DllImport(User32)] internal static extern bool ShowWindow(IntPtr hWnd, int cmdShow);
    [DllImport(User32)] internal static extern IntPtr GetForegroundWindow();
    [DllImport(User32)] internal static extern bool SetForegroundWindow(IntPtr hWnd);
    [DllImport(User32)] internal static extern bool BringWindowToTop(IntPtr hWnd);
    [DllImport(User32)] internal static extern bool SetWindowPos(IntPtr hWnd, IntPtr insertAfter, int x, int y, int cx, int cy, uint flags);
    [DllImport(User32)] internal static extern uint GetWindowThreadProcessId(IntPtr hWnd, out uint processId);
    [DllImport(User32)] internal static extern bool AttachThreadInput(uint attach, uint attachTo, bool doAttach);
    [DllImport(Kernel32)] internal static extern uint GetCurrentThreadId();
    [DllImport(Kernel32)] internal static extern uint GetTickCount();
    [DllImport(Kernel32, CharSet = CharSet.Unicode)] internal static extern IntPtr GetModuleHandle(string? moduleName);
    [DllImport(User32)] internal static extern bool GetCursorPos(out POINT point);
    [DllImport(User32)] internal static extern IntPtr CreatePopupMenu();
    [DllImport(User32, CharSet = CharSet.Unicode)] internal static extern bool AppendMenu(IntPtr hMenu, uint flags, UIntPtr id, string? text);
    [DllImport(User32)] internal static extern int TrackPopupMenuEx(IntPtr hMenu, uint flags, int x, int y, IntPtr hWnd, IntPtr tpm);
    [DllImport(User32)] internal static extern bool DestroyMenu(IntPtr hMenu);
    [DllImport(User32)] internal static extern uint GetDoubleClickTime();
    [DllImport(User32, SetLastError = true)] internal static extern bool PostThreadMessage(uint threadId, uint msg, nint wParam, nint lParam);
    [DllImport(User32)] internal static extern bool PeekMessage(out MSG msg, nint hWnd, uint filterMin, uint filterMax, uint remove);
    [DllImport(User32)] internal static extern int GetMessage(out MSG msg, nint hWnd, uint filterMin, uint filterMax);
    [DllImport(User32, SetLastError = true)] internal static extern nint SetWindowsHookEx(int idHook, LowLevelKeyboardProc proc, IntPtr hMod, uint threadId);
    [DllImport(User32)] internal static extern bool UnhookWindowsHookEx(nint hook);
    [DllImport(User32)] internal static extern nint CallNextHookEx(nint hook, int nCode, nint wParam, nint lParam);

    // Undocumented uxtheme exports, by ordinal only: they theme the Win32 popup menus of the tray.
    [DllImport("uxtheme.dll", EntryPoint = "#135")] private static extern int SetPreferredAppMode(PreferredAppMode mode);
    [DllImport("uxtheme.dll", EntryPoint = "#136")] private static extern void FlushMenuThemes();

    internal static bool TrySetPreferredAppMode(PreferredAppMode mode)
    {
        try { SetPreferredAppMode(mode); return true; }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { return false; }
    }

    internal static bool TryFlushMenuThemes()
    {
        try { FlushMenuThemes(); return true; }
        catch (Exception ex) when (ex is EntryPointNotFoundException or DllNotFoundException) { return false; }
    }
}
