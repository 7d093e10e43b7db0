using System.Runtime.InteropServices;
using System.Threading.Channels;
using Serilog;
using SharpHook.Native;
using EvlaVo.Helpers;
using EvlaVo.Services.Input;

namespace EvlaVo.Services.Input;

/// <summary>
/// Shows that low-level keyboard hooks still receive input. While verbose
/// logging is on, a dedicated thread installs its own WH_KEYBOARD_LL hook and
/// copies the Ctrl/Alt keys and the recording trigger into a bounded channel.
/// A pool task drains that channel into Debug log lines, so the hook callback
/// never calls Serilog itself. Turning verbose logging off tears the session
/// down again.
/// </summary>
public sealed class HotkeyEventTrace : IDisposable
{
    private static ILogger Logger => Log.ForContext<HotkeyEventTrace>();

    /// <summary>
    /// Thread message (WM_APP + 1) posted to the trace thread to make it
    /// reinstall its hook.
    /// </summary>
    private const uint WmReinstall = 0x8001;

    private const int ChannelCapacity = 256;

    private const uint LlkhfExtended = 0x01;
    private const uint LlkhfLowerIlInjected = 0x02;
    private const uint LlkhfInjected = 0x10;
    private const uint LlkhfAltDown = 0x20;
    private const uint LlkhfUp = 0x80;

    private readonly object _lifecycleLock = new();
    private readonly HotkeyService _hotkeys;
    /// <summary>
    /// The running trace, or null while verbose logging is off. A session is a
    /// thread plus a hook installed on it. It is volatile because the
    /// <see cref="HotkeyService.HookEnabled"/> callback reads it outside the
    /// lifecycle lock.
    /// </summary>
    private volatile TraceSession? _active;
    private bool _started;
    private bool _disposed;

    public HotkeyEventTrace(HotkeyService hotkeys) => _hotkeys = hotkeys;

    /// <summary>Hooks the switch and the service, then brings the hook up if verbose logging is on.</summary>
    public void Start()
    {
        lock (_lifecycleLock)
        {
            // Start runs once; after Dispose it does nothing, so no handlers are attached to a
            // disposed trace.
            if (_started || _disposed)
                return;
            _started = true;
        }

        LogLevelControl.Switch.MinimumLevelChanged += OnLevelChanged;
        _hotkeys.HookEnabled += OnHotkeyHookEnabled;
        ReconcileInBackground();
    }

    /// <summary>
    /// MinimumLevelChanged fires synchronously on the thread that changed the
    /// level, and starting a session starts a thread and may block up to 2 s,
    /// so the work is moved to the thread pool.
    /// </summary>
    private void OnLevelChanged(object? sender, Serilog.Core.LoggingLevelSwitchChangedEventArgs e)
        => ReconcileInBackground();

    private void ReconcileInBackground() => Task.Run(Reconcile);

    /// <summary>
    /// When the hotkey service enables its hook, the trace session reinstalls
    /// its own. If the session's thread is no longer there to receive the
    /// request, a reconcile replaces the session.
    /// </summary>
    private void OnHotkeyHookEnabled()
    {
        TraceSession? session = _active;
        // RequestReinstall returns false when the thread id is zero or the post fails, which
        // covers a thread that has ended.
        if (session != null && !session.RequestReinstall())
            ReconcileInBackground();
    }

    /// <summary>
    /// Starts or tears the session down to match <see cref="LogLevelControl.IsVerbose"/>.
    /// Runs under the lifecycle lock, so concurrent reconciles are serialized.
    /// </summary>
    private void Reconcile()
    {
        try
        {
            lock (_lifecycleLock)
            {
                if (_disposed)
                    return;

                bool verbose = LogLevelControl.IsVerbose;
                TraceSession? session = _active;

                // A session whose thread has exited is stopped and replaced.
                if (session != null && (!verbose || session.HasExited))
                {
                    // Cleared before Stop so the HookEnabled callback no longer posts to a thread
                    // that is shutting down.
                    _active = null;
                    session.Stop();
                    session = null;
                }

                if (verbose && session == null)
                {
                    var candidate = new TraceSession(this);
                    // Published before Start, so a HookEnabled arriving during start-up can
                    // already reach this session.
                    _active = candidate;
                    if (!candidate.Start())
                        _active = null;   // it stopped itself
                }
            }
        }
        catch (Exception ex)
        {
            Logger.Error(ex, "Hotkey event trace start/stop failed");
        }
    }

    /// <summary>
    /// Stops the thread, which must unhook on the thread that installed.
    /// </summary>
    public void Dispose()
    {
        lock (_lifecycleLock)
        {
            if (_disposed)
                return;
            // Set under the lock so a reconcile waiting on it returns without creating a new
            // session.
            _disposed = true;
        }

        // Handlers are removed before the session is stopped so no new reconcile or reinstall is
        // started for it.
        LogLevelControl.Switch.MinimumLevelChanged -= OnLevelChanged;
        _hotkeys.HookEnabled -= OnHotkeyHookEnabled;

        TraceSession? session = _active;
        _active = null;          // cleared before Stop
        if (session == null)
            return;

        session.Stop();          // may block up to 1 s
    }

    /// <summary>The Control and Menu vks: left, right (VK 0xA2-0xA5) and generic (VK 0x11, 0x12).</summary>
    private static readonly uint[] AltGrPairVks = [0xA2, 0xA3, 0xA4, 0xA5, 0x11, 0x12];

    /// <summary>
    /// Decides whether a vk belongs in the hook trace: any Control or Menu key,
    /// and the recording trigger's vk unless the trigger is a typing key.
    /// Uses <see cref="HotkeyService.MapKeyCodeToVk"/> rather than its own
    /// mapping; an unmapped trigger (vk 0) traces nothing.
    /// </summary>
    internal static bool ShouldTrace(uint vk, KeyCode recordingTrigger)
    {
        if (Array.IndexOf(AltGrPairVks, vk) >= 0)
            return true;

        int recordingVk = HotkeyService.MapKeyCodeToVk(recordingTrigger);
        // A vk of 0 means the trigger has no mapping and nothing beyond Control and Menu is
        // traced.
        if (recordingVk == 0 || (int)vk != recordingVk)
            return false;

        // Typing-key triggers are left out so ordinary text is not written to the log.
        return !HotkeyBinding.IsTypingKey(recordingTrigger);
    }

    /// <summary>Decomposes KBDLLHOOKSTRUCT.flags into named bits; unknown bits are shown in hex.</summary>
    internal static string DescribeFlags(uint flags)
    {
        var bits = new List<string>(5);
        if ((flags & LlkhfUp) != 0) bits.Add("UP");
        if ((flags & LlkhfExtended) != 0) bits.Add("EXTENDED");
        if ((flags & LlkhfAltDown) != 0) bits.Add("ALTDOWN");
        if ((flags & LlkhfInjected) != 0) bits.Add("INJECTED");
        if ((flags & LlkhfLowerIlInjected) != 0) bits.Add("LOWER_IL_INJECTED");
        // Any bit outside the five named ones is kept as a hex remainder, so no flag is silently
        // lost; 0x81 gives UP|EXTENDED.
        uint rest = flags & ~(LlkhfUp | LlkhfExtended | LlkhfAltDown | LlkhfInjected | LlkhfLowerIlInjected);
        if (rest != 0)
            bits.Add($"0x{rest:X}");
        // Zero flags render as "none" rather than an empty string.
        return bits.Count == 0 ? "none" : string.Join('|', bits);
    }

    internal static string MessageName(uint message) => message switch
    {
        0x100 => "KEYDOWN",
        0x101 => "KEYUP",
        0x104 => "SYSKEYDOWN",
        0x105 => "SYSKEYUP",
        _ => $"0x{message:X4}"
    };

    internal static string Render(TraceEvent e)
        => e.Installed
            ? $"Hook trace #{e.Sequence} g{e.Generation}: installed"
            : $"Hook trace #{e.Sequence} g{e.Generation}: {MessageName(e.Message)} vk=0x{e.Vk:X2} scan=0x{e.Scan:X2} " +
              $"flags={DescribeFlags(e.Flags)} tick={e.Tick} extra=0x{e.ExtraInfo:X}";

    /// <summary>
    /// One hook event, copied by value inside the callback, so nothing holds the
    /// KBDLLHOOKSTRUCT pointer after the callback returns. An install is
    /// recorded with <see cref="Installed"/> set and the other values zero
    /// apart from the tick.
    /// </summary>
    internal readonly record struct TraceEvent(
        long Sequence, int Generation, bool Installed,
        uint Message, uint Vk, uint Scan, uint Flags, uint Tick, ulong ExtraInfo);

    /// <summary>
    /// One stretch of verbose logging: a thread with a keyboard hook installed
    /// on it, and a channel drained into the log.
    /// </summary>
    private sealed class TraceSession
    {
        private readonly HotkeyEventTrace _owner;
        private readonly Channel<TraceEvent> _channel;
        /// <summary>
        /// Held in a field so the delegate passed to SetWindowsHookEx is not collected while native
        /// code can still call it.
        /// </summary>
        private readonly NativeInterop.LowLevelKeyboardProc _proc;  // kept alive while the hook is installed
        private readonly Thread _thread;
        private readonly ManualResetEventSlim _ready = new ManualResetEventSlim();
        private readonly object _threadIdLock = new();

        private nint _hook;
        private volatile uint _threadId;
        private volatile bool _exited;
        private bool _stopRequested;
        private long _sequence;
        private int _generation;
        /// <summary>Events refused because the channel was full.</summary>
        private long _dropped;
        private long _callbackFaults;

        internal TraceSession(HotkeyEventTrace owner)
        {
            _owner = owner;

            // SingleWriter: the hook callback is the only producer. SingleReader:
            // one drain task. No synchronous continuations, so a write from the
            // hook callback never runs the reader inline.
            _channel = Channel.CreateBounded<TraceEvent>(new BoundedChannelOptions(ChannelCapacity)
            {
                FullMode = BoundedChannelFullMode.DropWrite,
                SingleReader = true,
                SingleWriter = true,
                AllowSynchronousContinuations = false
            }, _ => Interlocked.Increment(ref _dropped));

            _proc = Callback;

            _thread = new Thread(Run)
            {
                IsBackground = true,
                Name = "HotkeyEventTrace",
                Priority = ThreadPriority.AboveNormal
            };
        }

        /// <summary>
        /// Brings the session up and reports whether its thread ended installed.
        /// </summary>
        internal bool Start()
        {
            // The drain starts first so events written as soon as the hook is in are read; it ends
            // only when Run completes the writer.
            _ = Task.Run(DrainAsync);

            _thread.Start();
            // Run sets _ready on success and again in its finally, so the wait ends early on both
            // outcomes.
            if (!_ready.Wait(TimeSpan.FromSeconds(2)))
            {
                Logger.Warning("Hotkey event trace thread did not report ready within 2 s");
                Stop();
                return false;
            }

            // Run clears the id in its finally, so zero here means the thread ended after setting
            // _ready.
            if (_threadId == 0)          // the install failed and it already logged why
                return false;

            Logger.Information("Hotkey event trace on (verbose logging)");
            return true;
        }

        /// <summary>True once the session's thread has ended.</summary>
        internal bool HasExited => _exited;

        /// <summary>
        /// Queues a reinstall on the installing thread and returns whether the
        /// thread was alive to receive it.
        /// </summary>
        internal bool RequestReinstall()
        {
            uint id = _threadId;
            if (id == 0)
                return false;

            return NativeInterop.PostThreadMessage(id, WmReinstall, default, default);
        }

        internal void Stop()
        {
            uint id;
            lock (_threadIdLock)
            {
                // Taken under the same lock Run uses to publish its id, so either Stop sees the id
                // and posts WM_QUIT, or Run sees the flag and returns before installing.
                _stopRequested = true;
                id = _threadId;
            }

            if (id != 0)
                NativeInterop.PostThreadMessage(id, NativeInterop.WM_QUIT, default, default);

            // Stop can run twice for one session, from Start's timeout and from a reconcile; a
            // second Join on an ended thread returns at once.
            if (!_thread.Join(TimeSpan.FromSeconds(1)))
                Logger.Warning("Hotkey event trace thread did not exit within 1 s");
        }

        private void Run()
        {
            try
            {
                // Create this thread's message queue before publishing its id,
                // so a quit or reinstall posted right afterwards is not lost.
                NativeInterop.PeekMessage(out _, nint.Zero, 0u, 0u, NativeInterop.PM_NOREMOVE);

                lock (_threadIdLock)
                {
                    if (_stopRequested)
                        return;

                    _threadId = NativeInterop.GetCurrentThreadId();
                }

                if (!Install())
                    return;

                _ready.Set();

                // WM_QUIT ends the loop; only reinstall requests are handled here.
                while (NativeInterop.GetMessage(out NativeInterop.MSG message, nint.Zero, 0u, 0u) > 0)
                {
                    if (message.message != WmReinstall)
                        continue;

                    // The old hook is removed first so at most one hook of this session is ever in
                    // the chain.
                    Uninstall();
                    if (!Install())
                        return;
                }
            }
            catch (Exception ex)
            {
                // The hook was installed on this thread, so it is removed here
                // before the thread ends.
                Uninstall();
                Logger.Error(ex, "Hotkey event trace thread failed");
            }
            finally
            {
                Uninstall();
                // Cleared before _exited is set, so a RequestReinstall that reads zero returns
                // false and the caller reconciles.
                _threadId = 0;
                _exited = true;
                // Set again so a Start still waiting after a failed install wakes at once and sees
                // _threadId as zero.
                _ready.Set();
                // Completing the writer ends the drain loop; TryComplete tolerates a second call.
                _channel.Writer.TryComplete();
            }
        }

        private bool Install()
        {
            _hook = NativeInterop.SetWindowsHookEx(NativeInterop.WH_KEYBOARD_LL, _proc,
                NativeInterop.GetModuleHandle(null), 0);
            if (_hook == nint.Zero)
            {
                Logger.Warning("Hotkey event trace could not install its hook (Win32 error {Error})",
                    Marshal.GetLastWin32Error());
                return false;
            }

            // Only the hook thread changes the generation; the callback runs on that thread as
            // well, so it reads it without a lock.
            int generation = ++_generation;
            _channel.Writer.TryWrite(new TraceEvent(Interlocked.Increment(ref _sequence), generation, true,
                0, 0, 0, 0, NativeInterop.GetTickCount(), 0));
            return true;
        }

        private void Uninstall()
        {
            if (_hook == nint.Zero)
                return;

            NativeInterop.UnhookWindowsHookEx(_hook);
            _hook = nint.Zero;
        }

        /// <summary>
        /// The hook callback. Copies traced events into the channel and always
        /// passes the event on down the hook chain.
        /// </summary>
        private nint Callback(int nCode, nint wParam, nint lParam)
        {
            if (nCode >= 0)
            {
                try
                {
                    // vkCode is the first field of KBDLLHOOKSTRUCT, so reading one int filters
                    // events before the full structure is copied.
                    uint vk = (uint)Marshal.ReadInt32(lParam);

                    // The trigger is read on every event, so a changed binding takes effect
                    // without restarting the session.
                    if (ShouldTrace(vk, _owner._hotkeys.Configuration.Recording.Trigger))
                    {
                        var e = Marshal.PtrToStructure<NativeInterop.KBDLLHOOKSTRUCT>(lParam);
                        _channel.Writer.TryWrite(new TraceEvent(
                            Interlocked.Increment(ref _sequence), _generation, false,
                            (uint)wParam, e.vkCode, e.scanCode, e.flags, e.time,
                            e.dwExtraInfo.ToUInt64()));
                    }
                }
                catch
                {
                    // A throw in ShouldTrace or TryWrite becomes this count, not
                    // a fault in the hook chain.
                    Interlocked.Increment(ref _callbackFaults);
                }
            }

            // Runs for negative nCode too; the hook must pass every event on, or other hooks and
            // the target window would not see it.
            return NativeInterop.CallNextHookEx(_hook, nCode, wParam, lParam);
        }

        /// <summary>
        /// Writes each queued event to the Debug log until the channel is
        /// completed, then logs a summary.
        /// </summary>
        private async Task DrainAsync()
        {
            try
            {
                await foreach (TraceEvent ev in _channel.Reader.ReadAllAsync().ConfigureAwait(false))
                    Logger.Debug("{HookTraceLine:l}", Render(ev));
            }
            catch (Exception ex)
            {
                Logger.Error(ex, "Hotkey event trace drain failed");
            }

            Logger.Information(
                "Hotkey event trace off ({Lines} lines, {Dropped} dropped, {Faults} callback faults)",
                Interlocked.Read(ref _sequence) - Interlocked.Read(ref _dropped),
                Interlocked.Read(ref _dropped),
                Interlocked.Read(ref _callbackFaults));
        }
    }
}
