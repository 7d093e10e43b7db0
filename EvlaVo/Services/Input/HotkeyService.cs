/*
 * Watches the keyboard through a Windows low-level hook installed on its own message-loop thread,
 * and turns key events that match configured bindings into role press and release events and
 * prompt-hotkey events. The hook callback tracks held keys, matches them against the list Rebind
 * builds and writes to an unbounded channel that DispatchAsync drains into the events. StartHook,
 * StopHook and Dispose share the _events lock to start and stop that thread, and a 30-second timer
 * runs CheckHookAlive to reinstall a hook that Windows dropped or that failed to install.
 */
using System.Runtime.InteropServices;
using System.Threading.Channels;
using Serilog;
using SharpHook.Native;
using EvlaVo.Helpers;
using EvlaVo.Services.System;
using EvlaVo.Services.AppMode;

namespace EvlaVo.Services.Input;

// Presses are raised in order by one task, off the hook thread, so a slow handler never delays
// the hook past Windows' timeout. Injected keys (our own Ctrl+V) are ignored.
public sealed class HotkeyService : IDisposable
{
    private static readonly TimeSpan WatchdogPeriod = TimeSpan.FromSeconds(30);
    /// <summary>
    /// Two minutes of hook silence alongside recent input triggers a reinstall; reinstalls are
    /// spaced at least five minutes apart.
    /// </summary>
    private const long HookSilentMs = 120_000, WatchdogRestartGapMs = 300_000;
    private const uint LlkhfInjected = 0x10;

    private readonly SettingsService _settings;
    private readonly WatchdogForegroundObserver _foreground;
    /// <summary>
    /// Kept in a field so the delegate handed to SetWindowsHookEx stays reachable and is not
    /// collected while Windows still calls it.
    /// </summary>
    private readonly NativeInterop.LowLevelKeyboardProc _proc;
    private readonly Channel<(HotkeyRole Role, bool Down, string? PromptId)> _events = Channel.CreateUnbounded<(HotkeyRole, bool, string?)>(new() { SingleReader = true });
    /// <summary>
    /// Virtual-key codes currently held; locked because the hook thread writes it while
    /// AnyModifierHeld reads it from other threads.
    /// </summary>
    private readonly HashSet<int> _down = new();
    /// <summary>
    /// Keys of bindings whose trigger went down and matched, so that their release and auto-repeats
    /// are handled too.
    /// </summary>
    private readonly HashSet<string> _active = new();
    private readonly Timer _watchdog;
    private IReadOnlyList<(string Id, HotkeyBinding Binding)> _prompts = [];
    private Thread? _thread;
    private volatile uint _threadId;
    private nint _hook;
    private int _restarting;
    /// <summary>
    /// Tick of the last hook callback, read by the watchdog. _lastWatchdogRestartMs starts at 0, so
    /// the first reinstall is allowed once the system has been up five minutes.
    /// </summary>
    private long _lastHookMs = Environment.TickCount64, _lastWatchdogRestartMs;
    private bool _disposed;

    internal HotkeyConfiguration Configuration { get; private set; }

    public event Action? HookEnabled;
    internal event Action<HotkeyRole>? Pressed;
    internal event Action<HotkeyRole>? Released;
    internal event Action<string>? PromptHotkeyPressed;

    internal HotkeyService(SettingsService settings, WatchdogForegroundObserver foreground)
    {
        _settings = settings;
        _foreground = foreground;
        Configuration = HotkeyConfiguration.Load(settings);
        Rebind();
        _proc = Callback;
        _ = Task.Run(DispatchAsync);
        _watchdog = new Timer(_ => CheckHookAlive(), null, WatchdogPeriod, WatchdogPeriod);
    }

    internal static int MapKeyCodeToVk(KeyCode key) => HotkeyBinding.Vks.TryGetValue(key, out var vk) ? vk : 0;

    internal bool AnyModifierHeld
    {
        get { lock (_down) return _down.Any(vk => HotkeyBinding.ModifierOfVk(vk) != HotkeyModifiers.None); }
    }

    /// <summary>
    /// StartHook runs on the thread pool because it blocks for up to two seconds waiting for the
    /// hook thread.
    /// </summary>
    public Task<bool> StartAsync() => Task.Run(StartHook);

    // False when a restart already under way is left to do it.
    public async Task<bool> RestartAsync(string trigger)
    {
        if (Interlocked.Exchange(ref _restarting, 1) == 1) return false;
        try
        {
            Log.Information("Reinstalling the hotkey hook ({Trigger})", trigger);
            return await Task.Run(() => { StopHook(); return StartHook(); });
        }
        finally { Volatile.Write(ref _restarting, 0); }
    }

    /// <summary>
    /// Replaces the whole set of prompt hotkeys rather than adding to it; text that fails to parse
    /// is logged and skipped, and Rebind makes the rest live at once.
    /// </summary>
    public void RegisterPromptHotkeys(IEnumerable<(string Id, string Hotkey)> prompts)
    {
        var bound = new List<(string, HotkeyBinding)>();
        foreach (var (id, text) in prompts)
        {
            var error = HotkeyBinding.TryParse(text, out var binding);
            if (error == HotkeyBindingError.None) bound.Add((id, binding!));
            else Log.Warning("Prompt {Id} hotkey {Hotkey} ignored: {Error}", id, text, error);
        }
        _prompts = bound;
        Rebind();
        Log.Information("{Count} prompt hotkeys registered", bound.Count);
    }

    private bool StartHook()
    {
        lock (_events)
        {
            if (_disposed || _threadId != 0) return !_disposed;
            // Reloaded so that a restart picks up hotkeys changed in settings.
            Configuration = HotkeyConfiguration.Load(_settings);
            Rebind();
            var ready = new TaskCompletionSource<bool>();
            _thread = new Thread(() => Run(ready)) { IsBackground = true, Name = "HotkeyHook", Priority = ThreadPriority.AboveNormal };
            _thread.Start();
            // Run reports true once the hook is installed and false if installing fails; no answer
            // within two seconds also counts as failure.
            if (!ready.Task.Wait(TimeSpan.FromSeconds(2)) || !ready.Task.Result) return false;
        }
        _lastHookMs = Environment.TickCount64;
        HookEnabled?.Invoke();
        return true;
    }

    private void StopHook()
    {
        lock (_events)
        {
            // WM_QUIT makes GetMessage return 0, ending the loop in Run, whose finally removes the
            // hook.
            if (_threadId != 0) NativeInterop.PostThreadMessage(_threadId, NativeInterop.WM_QUIT, default, default);
            _thread?.Join(TimeSpan.FromSeconds(1));
            _thread = null;
        }
        // Cleared so that keys held when the hook stopped do not count as held modifiers after a
        // restart.
        lock (_down) _down.Clear();
    }

    private void Run(TaskCompletionSource<bool> ready)
    {
        try
        {
            // The message queue exists before the id is published, so a WM_QUIT is never lost.
            NativeInterop.PeekMessage(out _, nint.Zero, 0u, 0u, NativeInterop.PM_NOREMOVE);
            _threadId = NativeInterop.GetCurrentThreadId();
            _hook = NativeInterop.SetWindowsHookEx(NativeInterop.WH_KEYBOARD_LL, _proc, NativeInterop.GetModuleHandle(null), 0);
            if (_hook == nint.Zero)
            {
                Log.Error("Hotkey hook could not be installed (Win32 error {Error})", Marshal.GetLastWin32Error());
                return;
            }
            ready.TrySetResult(true);
            while (NativeInterop.GetMessage(out NativeInterop.MSG _, nint.Zero, 0u, 0u) > 0) { }
        }
        catch (Exception ex) { Log.Error(ex, "Hotkey hook thread failed"); }
        finally
        {
            // Reset so that StartHook can start again and the watchdog sees the hook as not
            // installed.
            if (_hook != nint.Zero) NativeInterop.UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
            _threadId = 0;
            ready.TrySetResult(false);
        }
    }

    /// <summary>
    /// Runs on the hook thread for every key event. A negative nCode is passed on untouched;
    /// returning 1 swallows the key, anything else hands it to the next hook.
    /// </summary>
    private nint Callback(int nCode, nint wParam, nint lParam)
    {
        if (nCode >= 0)
        {
            try
            {
                var e = Marshal.PtrToStructure<NativeInterop.KBDLLHOOKSTRUCT>(lParam);
                _lastHookMs = Environment.TickCount64;
                // wParam 0x100 and 0x104 are the plain and Alt-held key-down messages; anything
                // else counts as a release.
                if ((e.flags & LlkhfInjected) == 0 && Handle((int)e.vkCode, wParam is 0x100 or 0x104))
                    return 1;
            }
            catch (Exception ex) { Log.Debug(ex, "Hotkey callback failed"); }
        }
        return NativeInterop.CallNextHookEx(_hook, nCode, wParam, lParam);
    }

    /// <summary>
    /// Each entry holds a unique key for _active, the role, the prompt id (null for roles), the
    /// trigger's vk and the binding. Rebind swaps in a whole new list, so a Handle call already
    /// looping keeps the old one.
    /// </summary>
    private IReadOnlyList<(string Key, HotkeyRole Role, string? Id, int Vk, HotkeyBinding Binding)> _bindings = [];

    // Built when the bindings change, not on every key the hook sees.
    private void Rebind() => _bindings = Configuration.Bound()
        .Select(b => (b.Role.ToString(), b.Role, (string?)null, MapKeyCodeToVk(b.Binding.Trigger), b.Binding))
        .Concat(_prompts.Select(p => ("prompt:" + p.Id, HotkeyRole.Recording, (string?)p.Id, MapKeyCodeToVk(p.Binding.Trigger), p.Binding)))
        .ToList();

    /// <summary>
    /// Returns true to swallow the key. held gathers the modifiers of every other held key, so a
    /// RightControl trigger does not count itself. Example: with Ctrl and Alt down, V down gives
    /// held Ctrl|Alt and matches Ctrl+Alt+V; with Shift also down Ctrl+Alt+V does not match. The
    /// first matching binding ends the loop.
    /// </summary>
    private bool Handle(int vk, bool down)
    {
        HotkeyModifiers held;
        bool repeat;
        lock (_down)
        {
            // A down for a vk already held is an auto-repeat.
            repeat = down && !_down.Add(vk);
            if (!down) _down.Remove(vk);
            held = _down.Where(k => k != vk).Aggregate(HotkeyModifiers.None, (m, k) => m | HotkeyBinding.ModifierOfVk(k));
        }
        foreach (var (key, role, id, bindingVk, binding) in _bindings)
        {
            if (bindingVk != vk) continue;
            // A modifier trigger is passed through so that the key still acts as Ctrl, Alt, Shift
            // or Win in the focused app.
            bool swallow = !binding.IsModifierTrigger;
            if (!down)
            {
                // Only releases of a binding that fired are handled; prompt hotkeys raise nothing
                // on release.
                if (!_active.Remove(key)) continue;
                if (id == null) _events.Writer.TryWrite((role, false, null));
                return swallow;
            }
            if (repeat)
            {
                // Repeats of a fired trigger are swallowed so that holding it does not type.
                if (_active.Contains(key)) return swallow;
                continue;
            }
            if (binding.Modifiers != held) continue;
            _active.Add(key);
            _events.Writer.TryWrite((role, true, id));
            return swallow;
        }
        return false;
    }

    /// <summary>
    /// Runs until Dispose completes the channel; a handler that throws is logged and the next event
    /// is still handled.
    /// </summary>
    private async Task DispatchAsync()
    {
        await foreach (var (role, down, promptId) in _events.Reader.ReadAllAsync())
        {
            try
            {
                if (promptId != null) PromptHotkeyPressed?.Invoke(promptId);
                else if (down) Pressed?.Invoke(role);
                else Released?.Invoke(role);
            }
            catch (Exception ex) { Log.Error(ex, "Hotkey handler failed ({Role}, down {Down})", role, down); }
        }
    }

    // Windows removes a low-level hook silently. When the system saw input lately but the hook
    // heard nothing for two minutes, and no elevated or secure window explains it, the hook is
    // reinstalled, at most once in five minutes.
    private void CheckHookAlive()
    {
        var info = new LastInputInfo { Size = (uint)Marshal.SizeOf<LastInputInfo>() };
        long now = Environment.TickCount64;
        // A hook that failed to install is retried on the same spacing.
        if (_threadId == 0)
        {
            if (!_disposed && now - _lastWatchdogRestartMs >= WatchdogRestartGapMs)
            {
                _lastWatchdogRestartMs = now;
                _ = RestartAsync("watchdog: hook not installed");
            }
            return;
        }
        if (!GetLastInputInfo(ref info)) return;
        // GetLastInputInfo gives a 32-bit tick, so it is compared with the low 32 bits of the
        // current tick; unsigned subtraction stays correct across wraparound.
        bool recentInput = (uint)Environment.TickCount - info.Time < 10_000;
        // Example: last hook call 150 s ago, last reinstall 10 minutes ago, input 3 s ago and an
        // ordinary foreground app pass every check, and a reinstall starts.
        if (!recentInput || now - _lastHookMs < HookSilentMs || now - _lastWatchdogRestartMs < WatchdogRestartGapMs
            || _foreground.ExplainsHookSilence())
            return;
        _lastWatchdogRestartMs = now;
        _ = RestartAsync("watchdog");
    }

    public void Dispose()
    {
        // Set under the lock so that a StartHook taking the lock afterwards starts no thread.
        lock (_events) _disposed = true;
        _watchdog.Dispose();
        StopHook();
        _events.Writer.TryComplete();
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LastInputInfo
    {
        public uint Size;
        public uint Time;
    }

    [DllImport("user32.dll")]
    private static extern bool GetLastInputInfo(ref LastInputInfo info);
}

// A low-level hook hears nothing while an elevated window (its process name unreadable) or the
// secure desktop has focus.
internal sealed class WatchdogForegroundObserver(IActiveWindowService windows)
{
    private static readonly string[] SecureDesktopProcesses = ["consent", "LogonUI", "LockApp"];

    /// <summary>
    /// An empty name or an exception both count as an explanation, so in doubt the watchdog does
    /// not reinstall.
    /// </summary>
    internal bool ExplainsHookSilence()
    {
        try
        {
            var name = windows.GetActiveProcessName();
            return string.IsNullOrEmpty(name) || SecureDesktopProcesses.Contains(name, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "Foreground process unreadable");
            return true;
        }
    }
}
