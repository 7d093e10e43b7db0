/*
 * Runs the app's process-level plumbing. It restarts the global hotkey hook after a session unlock
 * or reconnect, brings an already-running main window to the front, and hosts picker dialogs one
 * at a time while saving and restoring the foreground window. It also drives the tray icon's
 * native menu, runs the hourly transcription cleanup, and orders shutdown. The methods share
 * instance fields such as _isQuitting, _quitImageJobSkip, _quitWaitInProgress, _hookRestartLock
 * and _lastSystemEventRestartUtc, so quit, restart and dialog paths coordinate through them. Both
 * shutdown routes end by flushing logs: Cleanup on a normal close, and
 * FlushDurableStateBeforeForcedExit when the process must exit without the window closing.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Runtime.InteropServices;
using System.Drawing;
using System.Runtime.ExceptionServices;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using H.NotifyIcon;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Http;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using EvlaVo.Helpers;
using EvlaVo.Models.Enums;
using EvlaVo.Services;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Data;
using EvlaVo.Services.Input;
using EvlaVo.Services.Licensing;
using Licensing = EvlaVo.Services.Licensing;
using EvlaVo.Services.Maintenance;
using EvlaVo.Services.System;
using EvlaVo.Services.Transcription;
using EvlaVo.Services.Updates;
using EvlaVo.ViewModels;
using EvlaVo.Views;

namespace EvlaVo;

public partial class App : Application, IAppLifetime
{
    /// <summary>
    /// Holds the app-wide DI container. It starts as null despite the non-null annotation, which is
    /// why the static exit helpers below read it with null-conditional access.
    /// </summary>
    public static IServiceProvider Services { get; private set; } = null!;

    // Debounce window for the power/session hook-restart paths so their unhook+install pairs never
    // run back-to-back.
    private static readonly TimeSpan SystemEventRestartCooldown = TimeSpan.FromSeconds(10);

    private static ParakeetLaunchMode s_parakeetLaunchMode = ParakeetLaunchMode.Auto;
    private static readonly TimeSpan XamlRootWaitTimeout = TimeSpan.FromSeconds(10);
    /// <summary>
    /// Caps how long the quit path polls a busy transcription. At 200 ms per poll, that is at most
    /// about 300 checks before the quit goes ahead anyway.
    /// </summary>
    private static readonly TimeSpan QuitTranscriptionWaitBound = TimeSpan.FromSeconds(60);
    /// <summary>
    /// Passed to ImageGenerationJobService.ShutdownAsync as the time the running image job gets to
    /// honour cancellation.
    /// </summary>
    private static readonly TimeSpan QuitImageJobGenerationBound = TimeSpan.FromSeconds(5);

    /// <summary>
    /// Only unlock and console or remote connect events continue. Lock, logoff and other reasons
    /// return at once. The work is queued on the main window's dispatcher, so nothing is scheduled
    /// while no window exists.
    /// </summary>
    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        if (e.Reason is not (SessionSwitchReason.SessionUnlock
            or SessionSwitchReason.ConsoleConnect
            or SessionSwitchReason.RemoteConnect))
            return;

        Serilog.Log.Information("Session event {Reason} — scheduling hotkey hook restart", e.Reason);
        _mainWindow?.DispatcherQueue.TryEnqueue(async () =>
        {
            try
            {
                // Holds the restart back 1.5 s after the event. The restart itself still passes
                // through the lock and the 10 s cooldown in TryRestartHotkeyHookAsync.
                await Task.Delay(1500);
                await TryRestartHotkeyHookAsync("session unlock");
                // This inner try keeps a standing-capture failure at Debug level. Without it, the
                // failure would be logged as a failed hook restart.
                try
                {
                    var standing = _standingCaptureService;
                    if (standing is not null)
                        await standing.EnsureHealthyAsync("session-unlock");
                }
                catch (Exception ex)
                {
                    Serilog.Log.Debug(ex, "Standing capture unlock check failed");
                }
            }
            catch (Exception ex)
            {
                Serilog.Log.Error(ex, "Failed to restart hotkey hook after session unlock");
            }
        });
    }

    /// <summary>
    /// A zero-timeout WaitAsync makes this non-blocking: a second caller is dropped rather than
    /// queued. Only a successful restart stamps _lastSystemEventRestartUtc, so a deferred restart
    /// does not start the cooldown.
    /// </summary>
    private async Task TryRestartHotkeyHookAsync(string trigger)
    {
        if (!await _hookRestartLock.WaitAsync(0))
        {
            Serilog.Log.Information("Hotkey hook restart skipped ({Trigger}) — another restart in progress", trigger);
            return;
        }

        try
        {
            // Skips the restart during quit or before the hotkey service and main window exist.
            // The finally block still releases the lock on this early return.
            if (_isQuitting || _hotkeyService is null || _mainWindow is null) return;

            var sinceLast = DateTime.UtcNow - _lastSystemEventRestartUtc;
            // Example: a restart succeeds at t=0 and an unlock arrives at t=4 s. sinceLast is 4 s,
            // below 10 s, so the request is coalesced and nothing is unhooked.
            if (sinceLast < SystemEventRestartCooldown)
            {
                Serilog.Log.Information("Hotkey hook restart coalesced ({Trigger}) — last restart {Elapsed}s ago", trigger, sinceLast.TotalSeconds);
                return;
            }

            // A false result means the hotkey service already has a restart in flight. The
            // timestamp is then left alone, so the next event can still try.
            var restarted = await _hotkeyService.RestartAsync(trigger);
            if (restarted)
            {
                _lastSystemEventRestartUtc = DateTime.UtcNow;
                Serilog.Log.Information("Hotkey hook restarted after {Trigger}", trigger);
            }
            else
            {
                Serilog.Log.Information("Hotkey hook restart deferred to in-flight call after {Trigger}", trigger);
            }
        }
        finally
        {
            // Releasing in finally keeps an exception from RestartAsync from leaving the semaphore
            // held. A held semaphore would make every later restart be skipped.
            _hookRestartLock.Release();
        }
    }

    /// <summary>
    /// Walks all top-level windows for one whose title matches MainWindowIdentity and whose class
    /// is the WinUI desktop class. It then shows or restores that window and forces it to the
    /// foreground. If nothing matches, it does nothing.
    /// </summary>
    private static void ActivateExistingInstance()
    {
        IntPtr found = IntPtr.Zero;
        NativeInterop.EnumWindowsProc callback = (hWnd, _) =>
        {
            var length = NativeInterop.GetWindowTextLength(hWnd);
            // Windows with no title are passed over; returning true keeps the enumeration going.
            if (length <= 0) return true;

            // The extra character leaves room for the terminating null that GetWindowText writes.
            var title = new StringBuilder(length + 1);
            NativeInterop.GetWindowText(hWnd, title, title.Capacity);
            if (MainWindowIdentity.MatchesTitle(title.ToString()) && HasWinUIWindowClass(hWnd))
            {
                found = hWnd;
                // Returning false stops EnumWindows at the first match.
                return false;
            }
            return true;
        };
        NativeInterop.EnumWindows(callback, IntPtr.Zero);
        // Keeps the delegate reachable until EnumWindows has returned, so the garbage collector
        // cannot reclaim the callback while native code still calls it.
        GC.KeepAlive(callback);

        if (found == IntPtr.Zero) return;

        // A minimized window needs SW_RESTORE to come back to its normal size; otherwise SW_SHOW
        // is enough.
        if (NativeInterop.IsIconic(found))
            NativeInterop.ShowWindow(found, NativeInterop.SW_RESTORE);
        else
            NativeInterop.ShowWindow(found, NativeInterop.SW_SHOW);
        ForceWindowToForeground(found);
    }

    /// <summary>
    /// GetClassName returns 0 on failure, and that reads as no match. The 64-character buffer holds
    /// the 28-character class name being compared.
    /// </summary>
    private static bool HasWinUIWindowClass(IntPtr hWnd)
    {
        var className = new StringBuilder(64);
        return NativeInterop.GetClassName(hWnd, className, className.Capacity) > 0
            && className.ToString() == "WinUIDesktopWin32WindowClass";
    }

    /// <summary>
    /// Every skip, stale cancellation or error returns default(T), so callers must read null, false
    /// or 0 as "not shown". The order is: visible-flag check, lease, saving the foreground window,
    /// visible scope, window restore, short wait, then show.
    /// </summary>
    private async Task<T> ShowPickerDialogAsync<T>(
        MainViewModel viewModel,
        string name,
        CancellationToken ct,
        Func<XamlRoot, Task<T>> show)
    {
        try
        {
            // Checked before the lease, so a picker asked for while another dialog is visible
            // returns at once instead of queueing behind it.
            if (viewModel.IsPickerDialogVisible)
            {
                Serilog.Log.Warning("{Picker} skipped — another dialog is open", name);
                return default!;
            }

            // The inner finally restores the saved foreground window before this using block gives
            // the slot back to the next waiting dialog.
            using (await AcquirePickerSlotAsync(ct))
            {
                CapturePickerForeground();
                try
                {
                    using (viewModel.BeginPickerDialogVisible())
                    {
                        RestoreMainWindow();
                        // Waits 100 ms after restoring the window before reading its XamlRoot.
                        // Cancellation is checked after that wait, so a request that went stale
                        // during it is never shown.
                        await Task.Delay(100);
                        ct.ThrowIfCancellationRequested();

                        if (MainWindow?.Content is not FrameworkElement root || root.XamlRoot is null)
                        {
                            Serilog.Log.Warning("{Picker} skipped — no XamlRoot available", name);
                            return default!;
                        }

                        return await show(root.XamlRoot);
                    }
                }
                finally
                {
                    ReleasePickerForeground();
                }
            }
        }
        catch (OperationCanceledException) when (ct.IsCancellationRequested)
        {
            Serilog.Log.Information("{Picker} not shown — its request went stale", name);
            return default!;
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Failed to show the {Picker}", name);
            return default!;
        }
    }

    /// <summary>
    /// If the main-window dialog slot is not granted straight away, the main window is brought
    /// forward before the await.
    /// </summary>
    private async Task<IDisposable> AcquirePickerSlotAsync(CancellationToken ct)
    {
        var slot = DialogLease.MainWindow.AcquireAsync(ct);
        if (!slot.IsCompleted) RestoreMainWindow();
        return await slot;
    }

    /// <summary>
    /// Saves the foreground window from before the dialog, together with whether it belongs to this
    /// process. ReleasePickerForeground later asks _pickerForeground whether that handle should get
    /// focus back.
    /// </summary>
    private void CapturePickerForeground()
    {
        var foreground = NativeInterop.GetForegroundWindow();
        _pickerForeground.CapturePreDialog(foreground, ForegroundOwnership.IsOurOwnProcess(foreground));
    }

    private void ReleasePickerForeground()
    {
        // Focus moves back only when TryTakeForRestore hands out a handle; otherwise the
        // foreground is left as the dialog left it.
        if (_pickerForeground.TryTakeForRestore(out var hwnd))
            ForceWindowToForeground(hwnd);
    }

    private void RestoreMainWindow()
    {
        // Does nothing before the main window exists, which makes it safe for the tray commands to
        // call at any time.
        if (_mainWindow is null) return;

        var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow);
        if (NativeInterop.IsIconic(hwnd))
            NativeInterop.ShowWindow(hwnd, NativeInterop.SW_RESTORE);
        else
            NativeInterop.ShowWindow(hwnd, NativeInterop.SW_SHOW);
        ForceWindowToForeground(hwnd);
    }

    /// <summary>
    /// Attaches this thread's input to the foreground window's thread so that Windows lets
    /// SetForegroundWindow take focus. It detaches again in finally, and only if the attach
    /// succeeded.
    /// </summary>
    private static void ForceWindowToForeground(IntPtr hwnd)
    {
        if (hwnd == IntPtr.Zero) return;

        var foreground = NativeInterop.GetForegroundWindow();
        if (foreground == hwnd) return;

        var foregroundThread = NativeInterop.GetWindowThreadProcessId(foreground, out _);
        var currentThread = NativeInterop.GetCurrentThreadId();
        var attached = false;
        try
        {
            // A thread id of 0 means there is no foreground window or the lookup failed. The same
            // thread needs no attach.
            if (foregroundThread != 0 && foregroundThread != currentThread)
                attached = NativeInterop.AttachThreadInput(currentThread, foregroundThread, true);

            var flags = NativeInterop.SWP_NOMOVE | NativeInterop.SWP_NOSIZE | NativeInterop.SWP_SHOWWINDOW;
            // Setting topmost and then not-topmost raises the window to the top of the z-order
            // without leaving it pinned above other windows.
            NativeInterop.SetWindowPos(hwnd, NativeInterop.HWND_TOPMOST, 0, 0, 0, 0, flags);
            NativeInterop.SetWindowPos(hwnd, NativeInterop.HWND_NOTOPMOST, 0, 0, 0, 0, flags);
            NativeInterop.BringWindowToTop(hwnd);
            NativeInterop.SetForegroundWindow(hwnd);
        }
        finally
        {
            if (attached)
                NativeInterop.AttachThreadInput(currentThread, foregroundThread, false);
        }
    }

    // Image-job drain on quit: awaits ImageGenerationJobService.ShutdownAsync before the quit
    // proceeds, bounded by QuitImageJobGenerationBound. The await is raced against the
    // _quitImageJobSkip TCS — a second quit-click completes it and abandons the drain so a
    // runaway job can never wedge the process. The second click itself returns false.
    private async Task<bool> DrainImageJobBeforeQuitAsync()
    {
        var jobService = _imageJobService;
        if (jobService is null) return true;   // DI graph hasn't finished boot — proceed.

        if (_quitImageJobSkip is not null)
        {
            // A second quit-click: release the first click's pending wait.
            _quitImageJobSkip.TrySetResult();
            return false;   // The first quit-click carries on with the quit.
        }

        // RunContinuationsAsynchronously makes the second click's TrySetResult resume the first
        // click's await later, not inline inside the second click's call.
        _quitImageJobSkip = new TaskCompletionSource(TaskCreationOptions.RunContinuationsAsynchronously);
        var drain = jobService.ShutdownAsync(QuitImageJobGenerationBound);
        // Log only when the drain actually has to wait.
        if (!drain.IsCompleted)
        {
            Serilog.Log.Information("Quit deferred: cancelling background image generation");
        }
        // Example: click one starts the drain at t=0 and click two arrives at t=1 s. The skip task
        // wins, so click one logs a warning and returns true, while click two returned false.
        var winner = await Task.WhenAny(drain, _quitImageJobSkip.Task);

        if (!ReferenceEquals(winner, drain))
        {
            Serilog.Log.Warning("Quit abandoned the image-job drain on second click — a saved image may lack its History row until reconciled");
        }
        else if (!await drain)
        {
            // Unresponsive job survived cancel within the bound.
            Serilog.Log.Warning("Image-job drain abandoned at the generation bound (job unresponsive to cancel)");
        }
        // Clearing the field lets a later quit attempt start a fresh drain instead of being taken
        // as a second click.
        _quitImageJobSkip = null;
        return true;
    }

    private async Task WaitForTranscriptionBeforeQuitAsync(MainViewModel viewModel)
    {
        // Re-entry guard: the user can hit Quit twice — first click enters the wait, second
        // click during the wait means "I really mean it, skip the drain" and must NOT recurse.
        if (_quitWaitInProgress)
        {
            _quitWaitInProgress = false;   // wake the outer loop
            return;
        }

        // Only a busy pipeline warrants a wait; other states exit immediately so manual quits
        // stay fast.
        var state = viewModel.RecordingState;
        if (state != RecordingState.Transcribing && state != RecordingState.Enhancing)
            return;

        _quitWaitInProgress = true;
        Serilog.Log.Information("Quit deferred: transcription in flight — waiting up to {Bound}s for it to finish", QuitTranscriptionWaitBound.TotalSeconds);

        // The deadline is fixed once, so the wait never runs longer than
        // QuitTranscriptionWaitBound, however the state changes along the way.
        var deadline = DateTimeOffset.UtcNow + QuitTranscriptionWaitBound;
        // The loop ends when a second click clears the flag, when the pipeline leaves Transcribing
        // and Enhancing, or when the deadline passes. For example, a job finishing at 3.1 s is
        // seen at the next 200 ms poll.
        while (_quitWaitInProgress
            && (viewModel.RecordingState == RecordingState.Transcribing
                || viewModel.RecordingState == RecordingState.Enhancing)
            && DateTimeOffset.UtcNow < deadline)
        {
            await Task.Delay(200);
        }

        if (viewModel.RecordingState == RecordingState.Transcribing
            || viewModel.RecordingState == RecordingState.Enhancing)
        {
            Serilog.Log.Warning("Quit proceeding with the pipeline still busy (bound reached or second click)");
        }

        // Cleared on every exit path, so a later quit starts a new wait instead of being taken for
        // a second click.
        _quitWaitInProgress = false;
    }

    private void StartTranscriptionCleanupTimer()
    {
        // Stopping any earlier timer first keeps repeated starts from stacking Tick handlers or
        // leaving an orphaned timer running.
        StopTranscriptionCleanupTimer();
        _transcriptionCleanupTimer = new DispatcherTimer { Interval = TimeSpan.FromHours(1) };
        _transcriptionCleanupTimer.Tick += OnTranscriptionCleanupTimerTick;
        _transcriptionCleanupTimer.Start();
    }

    private void StopTranscriptionCleanupTimer()
    {
        if (_transcriptionCleanupTimer is null) return;
        // Unhooks the handler before dropping the reference, so a stopped timer cannot call back
        // into the app.
        _transcriptionCleanupTimer.Tick -= OnTranscriptionCleanupTimerTick;
        _transcriptionCleanupTimer.Stop();
        _transcriptionCleanupTimer = null;
    }

    /// <summary>
    /// An async void handler, so exceptions must not escape. RunTranscriptionCleanupAsync catches
    /// failures from the cleanup and the sync itself.
    /// </summary>
    private async void OnTranscriptionCleanupTimerTick(object? sender, object e)
    {
        await RunTranscriptionCleanupAsync("Periodic");
    }

    /// <summary>
    /// Without a registered gate, lease stays null and the pass runs ungated. When the gate
    /// refuses, the pass returns and leaves the rows for the next run.
    /// </summary>
    private async Task RunTranscriptionCleanupAsync(string source)
    {
        // Exclusive-maintenance gate: skipping a pass is safe — the next hourly tick handles the rows.
        var gate = Services.GetService<IMaintenanceGate>();
        IDisposable? lease = null;
        if (gate is not null && !gate.TryBeginCleanupPass(out lease))
        {
            Serilog.Log.Information("{Source} transcription cleanup skipped — exclusive maintenance in progress", source);
            return;
        }

        try
        {
            await Services.GetRequiredService<TranscriptionCleanupService>()
                .CleanupAsync(CancellationToken.None);
            // The pass may have removed the last transcription's row; its text goes with it.
            await _viewModel.SyncLastTranscriptionWithHistoryAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "{Source} transcription cleanup failed", source);
        }
        finally
        {
            // Disposing the lease in finally ends the cleanup pass at the gate even when the
            // cleanup or the history sync throws.
            lease?.Dispose();
        }
    }

    /// <summary>
    /// A failure in metrics initialization is only logged; the startup cleanup pass still runs
    /// afterwards.
    /// </summary>
    private async Task InitializeLifetimeMetricsAndRunStartupCleanupAsync()
    {
        // Sequenced: ensure the singleton row exists BEFORE any later cleanup pass could
        // stamp a delta into it.
        try
        {
            await Services.GetRequiredService<LifetimeMetricsService>()
                .InitializeAsync();
        }
        catch (Exception ex)
        {
            Serilog.Log.Error(ex, "Lifetime metrics initialization failed");
        }

        await RunTranscriptionCleanupAsync("Startup");
    }

    /// <summary>
    /// Register all enabled prompt trigger hotkeys with the hotkey service.
    /// </summary>
    internal void RegisterPromptHotkeys()
    {
        // Returns before the hotkey service exists, so calling it early is harmless.
        if (_hotkeyService is null) return;

        var aiService = Services.GetRequiredService<AIEnhancementService>();
        // Prompts with a null or empty hotkey are left out. The lazy query runs when the hotkey
        // service enumerates it.
        var promptHotkeys = aiService.GetPrompts()
            .Where(p => !string.IsNullOrEmpty(p.Hotkey))
            .Select(p => (p.Id, p.Hotkey!));

        _hotkeyService.RegisterPromptHotkeys(promptHotkeys);
    }

    /// <summary>
    /// If any step throws, the half-built icon is disposed and _trayIcon becomes null. Code that
    /// uses the tray then finds no icon.
    /// </summary>
    private void SetupTrayIcon(MainViewModel viewModel)
    {
        try
        {
            _trayIcon = new H.NotifyIcon.TaskbarIcon();
            _trayIcon.ToolTipText = "EvlaVo";

            var iconPath = Path.Combine(AppContext.BaseDirectory, "Assets", "trayicon.ico");
            // A missing icon file is not an error; the tray icon is still created without a custom
            // image.
            if (File.Exists(iconPath))
            {
                _trayIcon.Icon = new Icon(iconPath);
                Serilog.Log.Debug("Tray icon loaded from {Path}", iconPath);
            }

            // Single click / double click: restore main window
            _trayIcon.LeftClickCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(RestoreMainWindow);
            _trayIcon.DoubleClickCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(RestoreMainWindow);

            // Right-click: custom popup menu at cursor position
            _trayIcon.RightClickCommand = new CommunityToolkit.Mvvm.Input.RelayCommand(() =>
            {
                // Builds a fresh native menu on each right-click, so the image and mini-recorder
                // items match the current state. Command ids are 1 Show, 2 Speak, 3 Quit, 4 New
                // image, 5 Cancel image and 6 Show mini recorder.
                if (!NativeInterop.GetCursorPos(out var pt)) return;

                var hMenu = NativeInterop.CreatePopupMenu();
                if (hMenu == IntPtr.Zero) return;

                try
                {
                    NativeInterop.AppendMenu(hMenu, NativeInterop.MF_STRING, (UIntPtr)1, "Show");
                    NativeInterop.AppendMenu(hMenu, NativeInterop.MF_STRING, (UIntPtr)2, "Speak");
                    // Cancel shows only while an image job is running; otherwise New image.
                    if (_imageJobService?.IsRunning == true)
                        NativeInterop.AppendMenu(hMenu, NativeInterop.MF_STRING, (UIntPtr)5, "Cancel image");
                    else
                        NativeInterop.AppendMenu(hMenu, NativeInterop.MF_STRING, (UIntPtr)4, "New image");
                    if (_pillController?.IsUserHidden == true)
                        NativeInterop.AppendMenu(hMenu, NativeInterop.MF_STRING, (UIntPtr)6, "Show mini recorder");
                    NativeInterop.AppendMenu(hMenu, NativeInterop.MF_SEPARATOR, (UIntPtr)0, null);
                    NativeInterop.AppendMenu(hMenu, NativeInterop.MF_STRING, (UIntPtr)3, "Quit");

                    // Set foreground so the menu dismisses when clicking elsewhere
                    var hwnd = WinRT.Interop.WindowNative.GetWindowHandle(_mainWindow!);
                    NativeInterop.SetForegroundWindow(hwnd);
                    // TPM_RETURNCMD returns the chosen id, or 0 when the menu is dismissed.
                    // TPM_NONOTIFY stops a WM_COMMAND from also being sent to the window.
                    var cmd = NativeInterop.TrackPopupMenuEx(
                        hMenu,
                        NativeInterop.TPM_LEFTALIGN | NativeInterop.TPM_BOTTOMALIGN | NativeInterop.TPM_RETURNCMD | NativeInterop.TPM_NONOTIFY,
                        pt.X, pt.Y, hwnd, IntPtr.Zero);

                    // Dispatch the chosen command on the UI thread
                    if (cmd > 0)
                    {
                        // The chosen id is already copied into cmd, so the queued action runs
                        // safely after the menu has been destroyed in finally.
                        _mainWindow?.DispatcherQueue.TryEnqueue(async () =>
                        {
                            try
                            {
                                switch (cmd)
                                {
                                    case 1:
                                        RestoreMainWindow();
                                        break;
                                    case 2:
                                        await viewModel.ToggleRecordAsync();
                                        break;
                                    case 3:
                                        // Drain the image job, then let an in-flight transcription
                                        // finish before closing.
                                        Serilog.Log.Information("Quit requested via tray");
                                        // False means this click only released an earlier click's
                                        // pending drain, so this click stops here.
                                        if (!await DrainImageJobBeforeQuitAsync()) break;
                                        await WaitForTranscriptionBeforeQuitAsync(viewModel);
                                        // The flag is set before Close, so it is already true
                                        // while the window closes.
                                        _isQuitting = true;
                                        _mainWindow?.Close();
                                        break;
                                    case 4:
                                        viewModel.RequestNewImageGeneration();
                                        break;
                                    case 5:
                                        viewModel.CancelImageJob();
                                        break;
                                    case 6:
                                        if (_pillController?.ShowHidden() == true)
                                        {
                                            Serilog.Log.Information("MiniRecorder pill restored from tray");
                                        }
                                        break;
                                }
                            }
                            catch (Exception ex)
                            {
                                Serilog.Log.Error(ex, "Error handling tray menu action");
                            }
                        });
                    }
                }
                finally
                {
                    // Destroyed on every path, including the early dismiss with cmd 0, so each
                    // right-click frees the menu it created.
                    NativeInterop.DestroyMenu(hMenu);
                }
            });

            // Create the tray icon now and retry the create if Explorer's shell is not ready yet
            // (see TrayIconRegistration).
            var trayIcon = _trayIcon;
            TrayIconRegistration.RegisterAsync(
                () => trayIcon.ForceCreate(false),
                Task.Delay,
                _trayIconRetryCancel.Token);
        }
        catch (Exception e)
        {
            Serilog.Log.Error(e, "Failed to set up tray icon");
            try { _trayIcon?.Dispose(); } catch { }
            _trayIcon = null;
        }
    }

    /// <summary>
    /// Sets the process-wide preferred app mode from AppTheme.IsDark and then flushes menu themes,
    /// so native popup menus such as the tray menu follow the app theme.
    /// </summary>
    private static void ApplyNativeMenuTheme()
    {
        var appMode = AppTheme.IsDark
            ? NativeInterop.PreferredAppMode.ForceDark
            : NativeInterop.PreferredAppMode.ForceLight;

        NativeInterop.TrySetPreferredAppMode(appMode);
        NativeInterop.TryFlushMenuThemes();
    }

    public void RequestQuitForUpdate()
        => RequestQuit(GracefulQuitReason.UpdateApply);

    /// <summary>
    /// Three paths: no window yet means flush and exit; otherwise the close is queued on the
    /// dispatcher; if queuing fails, it falls back to flush and exit.
    /// </summary>
    public void RequestQuit(GracefulQuitReason reason)
    {
        var win = _mainWindow;
        if (win is null)
        {
            // No window yet — OnLaunched is still running, so flush durable state and exit directly.
            Serilog.Log.Information("Graceful quit ({Reason}) requested before main window — flushing durable state then exiting", reason);
            FlushDurableStateBeforeForcedExit();
            // This return cannot be reached, because Environment.Exit does not return.
            Environment.Exit(0);
            return;
        }

        var enqueued = win.DispatcherQueue.TryEnqueue(() =>
        {
            // Checking _isQuitting inside the queued action means repeated requests close the
            // window only once.
            if (_isQuitting) return;
            Serilog.Log.Information("Graceful quit requested ({Reason})", reason);
            _isQuitting = true;
            win.Close();
        });
        if (!enqueued)
        {
            // Dispatcher gone mid-shutdown — the window can never close, so flush the same
            // durable state a forward close would and exit.
            Serilog.Log.Warning("Graceful quit ({Reason}): dispatcher enqueue failed — flushing durable state then exiting", reason);
            FlushDurableStateBeforeForcedExit();
            Environment.Exit(0);
        }
    }

    /// <summary>
    /// The forced-exit paths skip <see cref="Cleanup"/> entirely, so flush durable state
    /// best-effort before <see cref="Environment.Exit"/>: a passive WAL checkpoint plus the
    /// retained-audio ledger drain. Every step is independently try/caught — exit proceeds
    /// regardless.
    /// </summary>
    private static void FlushDurableStateBeforeForcedExit()
    {
        try
        {
            if (Services?.GetService<IDbContextFactory<EvlaVoDbContext>>() is { } factory)
            {
                using var ctx = factory.CreateDbContext();
                // The SQLite passive checkpoint copies the WAL into the main database without
                // waiting on other connections.
                ctx.Database.ExecuteSqlRaw("PRAGMA wal_checkpoint(PASSIVE);");
            }
        }
        catch (Exception walEx)
        {
            Serilog.Log.Warning(walEx, "FlushDurableStateBeforeForcedExit: WAL checkpoint failed (continuing to exit)");
        }

        try
        {
            // Each step sits in its own try, so a failure in the ledger drain does not stop the
            // telemetry and log flushes that follow.
            Services?.GetService<RetainedWavLedger>()?
                .DrainBestEffort(
                    ReadKeepRecordingsForDebugSafe(),
                    AppPaths.RecordingsDebugDir,
                    AppPaths.RecordingsDebugDir);
        }
        catch
        {
        }

        try { SentryInitializer.Shutdown(); }
        catch { }
        try { Serilog.Log.CloseAndFlush(); }
        catch { }
    }

    /// <summary>
    /// Returns false when the provider or settings service is missing or the read throws, so the
    /// drain then falls back to not keeping recordings.
    /// </summary>
    private static bool ReadKeepRecordingsForDebugSafe()
    {
        try
        {
            return Services?.GetService<SettingsService>()
                ?.GetBool("keepRecordingsForDebug", false) ?? false;
        }
        catch { return false; }
    }

    /// <summary>
    /// True while any exclusive maintenance operation is in progress: an update apply
    /// (<see cref="IMaintenanceGate.IsApplyingUpdate"/>) or a full destructive restore
    /// (<see cref="IMaintenanceGate.IsErasing"/>).
    /// </summary>
    internal static bool IsExclusiveMaintenanceActive() =>
        Services?.GetService<IMaintenanceGate>() is { } gate
        && (gate.IsApplyingUpdate || gate.IsErasing);

    /// <summary>
    /// Order matters here: image job, system events, standing capture, timers, hotkeys and tray,
    /// then the servers, the audio drain, the container, the mutex and finally logging. Each
    /// service is stopped before the container that owns it is disposed.
    /// </summary>
    private void Cleanup()
    {
        Serilog.Log.Information("EvlaVo shutting down");

        // Cancel the in-flight image job before the service provider is disposed below.
        // No-op when idle.
        try { _imageJobService?.Cancel(); } catch { }

        // Unsubscribe system event handlers.
        SystemEvents.PowerModeChanged -= OnPowerModeChanged;
        // SystemEvents is static and would keep this instance reachable and receiving events after
        // shutdown if the handlers stayed attached.
        SystemEvents.SessionSwitch -= OnSessionSwitch;

        // Stop standing capture before the engines and the retained-audio drain are torn down.
        try { _standingCaptureService?.Dispose(); } catch (Exception ex) { Serilog.Log.Debug(ex, "Standing capture dispose failed during cleanup"); }

        ShutdownMiniRecorder();
        StopTranscriptionCleanupTimer();
        _updateRuntime?.Stop();
        _licenseRevalidation?.Stop();
        _hotkeyService?.Dispose();
        // Cancels the token given to TrayIconRegistration.RegisterAsync before the icon it retries
        // is disposed on the next line.
        _trayIconRetryCancel.Cancel();
        _trayIcon?.Dispose();

        // Stop any in-flight GPU warmup and speech speed check before the engines shut down.
        GpuWarmup.Instance.Cancel(GpuWarmupCancelReason.Shutdown);
        SpeechSpeedCheck.Current?.CancelForUserWork();

        // Tear down the servers on app exit so they don't outlive the process.
        // Synchronous GetAwaiter().GetResult() — Cleanup is sync.
        try { _pcppBackend?.ShutdownAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) { Serilog.Log.Debug(ex, "parakeet-server shutdown failed during cleanup"); }
        try { _onThisPcEngine?.ShutdownAsync().GetAwaiter().GetResult(); }
        catch (Exception ex) { Serilog.Log.Debug(ex, "llama-server shutdown failed during cleanup"); }

        try
        {
            // Runs after the servers are stopped and before the container is disposed, because it
            // resolves the ledger and settings from Services.
            Services?.GetService<RetainedWavLedger>()?
                .DrainBestEffort(
                    ReadKeepRecordingsForDebugSafe(),
                    AppPaths.RecordingsDebugDir,
                    AppPaths.RecordingsDebugDir);
        }
        catch (Exception ex) { Serilog.Log.Warning(ex, "Retained retry audio drain failed at shutdown"); }

        // Disposing the container ends all of its disposable singletons; no later line in Cleanup
        // resolves services.
        if (Services is IDisposable disposable)
            disposable.Dispose();

        // ReleaseMutex throws if this thread does not own the mutex. That is swallowed so Dispose
        // still runs.
        try { _singleInstanceMutex?.ReleaseMutex(); } catch { }
        _singleInstanceMutex?.Dispose();

        try { ProcessPriorityTuner.Stop(); } catch { }

        // Logging is flushed last, so every earlier step's log lines are written.
        SentryInitializer.Shutdown();
        Serilog.Log.CloseAndFlush();
    }

    /// <summary>
    /// Flushes Sentry for up to 2 s only when it was initialized, then flushes Serilog. Exit is in
    /// finally, so the process ends even if a flush throws.
    /// </summary>
    internal static void FlushTelemetryAndExit()
    {
        try
        {
            if (SentryInitializer.IsInitialized)
            {
                try { Sentry.SentrySdk.Flush(TimeSpan.FromSeconds(2)); } catch { }
            }
            try { Serilog.Log.CloseAndFlush(); } catch { }
        }
        finally
        {
            Environment.Exit(0);
        }
    }
}
