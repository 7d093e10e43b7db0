/*
 * Starts the application and wires its process-wide services. The constructor runs in a fixed
 * order: it enforces a single instance through a named mutex, sets DPI awareness and shell
 * identity, and reads crash-report consent and verbosity from the settings file. It then builds
 * the Serilog pipeline, installs crash handlers, builds the DI container, and finally calls
 * ConfigureGpuWarmup. BuildLoggerConfiguration is shared by startup and both logger-rebuild
 * methods. It records in a static flag whether a Sentry sink was attached, and
 * PublishSentrySinkState copies that flag into SentrySinkState. ConfigureGpuWarmup resolves
 * services from the container, so it must run after the container is built. Several of its values
 * are passed as lazy closures, so that work is deferred until a consumer asks for it.
 */
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Channels;
using H.NotifyIcon;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI;
using Microsoft.UI.Dispatching;
using Microsoft.UI.Windowing;
using Microsoft.UI.Xaml;
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.Win32;
using System.Runtime.InteropServices;
using EvlaVo.Helpers;
using EvlaVo.Services;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.Data;
using EvlaVo.Services.Transcription;
using EvlaVo.Services.Updates;
using EvlaVo.Services.Input;
using EvlaVo.Services.Maintenance;
using EvlaVo.Services.Audio;
using EvlaVo.Services.System;
using EvlaVo.Services.Licensing;
using EvlaVo.ViewModels;
using EvlaVo.Views;
using Windows.Graphics;
using Microsoft.UI.Xaml.Input;
using WinUIEx;
using Sentry;
using SystemCollections = System.Collections;
using EvlaVo.Models;
using Serilog;

namespace EvlaVo;

/// <summary>
/// EvlaVo application entry point.
/// </summary>
public partial class App : Application, EvlaVo.Services.IAppLifetime
{
    // Single-instance enforcement
    private static Mutex? _singleInstanceMutex;
    // Kept alive so the uninstaller can request a graceful quit.
    private static System.Threading.EventWaitHandle? _uninstallQuitSignal;
    /// <summary>
    /// The name has no session prefix, so on Windows the mutex lives in the current session's
    /// namespace and only collides with instances started in that session.
    /// </summary>
    private const string MutexName = "EvlaVo-SingleInstance-9F3A7B2C";

    // --- Window ---
    public static Microsoft.UI.Xaml.Window? MainWindow { get; private set; }
    private EvlaVo.Views.MainWindow? _mainWindow;

    private EvlaVo.Views.MiniRecorderWindow? _miniRecorderWindow;
    private EvlaVo.ViewModels.MainViewModel? _miniRecorderViewModel;
    private Microsoft.UI.Xaml.DispatcherTimer? _miniRecorderDisplayDebounceTimer;
    private System.EventHandler? _miniRecorderDisplaySettingsChangedHandler;
    private EvlaVo.Services.System.DisplayChangeListener? _displayChangeListener;
    public static EvlaVo.Views.MainWindow? MainWindowInstance { get; private set; }
    private EvlaVo.Views.MiniRecorderPresentationController? _pillController;
    private System.Action<EvlaVo.Views.PillHandle>? _pillDismissHandler;
    private System.Action<EvlaVo.Views.PillHandle>? _pillActionHandler;
    private System.Action<EvlaVo.Views.PillHandle>? _pillStopHandler;
    private System.Action<EvlaVo.Views.PillHandle>? _pillHideHandler;
    private System.Action<EvlaVo.Views.PillHandle>? _pillMessageActionHandler;
    private bool _prevRedoAvailable;
    private bool _prevRetryAvailable;
    private ImageGenerationJobService? _imageJobService;
    private bool _miniRecorderDisplayDirty;
    private bool _miniRecorderRecreateInProgress;
    private bool _miniRecorderRecreateQueued;
    private EvlaVo.Views.MiniRecorderWindow.MonitorPlacement? _pendingMiniRecorderTarget;
    private System.Func<EvlaVo.Views.MiniRecorderWindow.MonitorPlacement, string, bool>? _miniRecorderCrossDpiHandler;
    private System.DateTime _lastRecreateCompletionUtc = System.DateTime.MinValue;
    private readonly System.Threading.CancellationTokenSource _trayIconRetryCancel = new();

    /// <summary>
    /// An initial and maximum count of one makes this a mutual-exclusion lock, so async waiters
    /// queue instead of running at the same time.
    /// </summary>
    private readonly System.Threading.SemaphoreSlim _hookRestartLock = new(1, 1);

    // Cooldown vs restart storms during suspend/resume churn.
    private System.DateTime _lastSystemEventRestartUtc = System.DateTime.MinValue;

    private readonly EvlaVo.Helpers.PickerForegroundHolder _pickerForeground = new();

    // =========================================================================
    // Internal state
    // =========================================================================

    // Tray icon
    private H.NotifyIcon.TaskbarIcon? _trayIcon;

    /// <summary>
    /// False both when no tray icon has been assigned and when the assigned one has not finished
    /// creating.
    /// </summary>
    private bool TrayIconReady => _trayIcon?.IsCreated ?? false;

    // DB factory captured at startup for the background seed.
    private IDbContextFactory<EvlaVoDbContext>? _dbFactoryForSeed;
    private bool _databaseCreatedThisLaunch;

    // Global keyboard hook.
    private HotkeyService? _hotkeyService;

    // Standing capture session.
    private StandingCaptureService? _standingCaptureService;

    // PCPP backend.
    private EvlaVo.Services.Transcription.IParakeetPcppBackend? _pcppBackend;

    // On-this-PC inference host.
    private OnThisPcEngine? _onThisPcEngine;
    // Auto-updater runtime.
    private EvlaVo.Services.Updates.UpdateRuntimeCoordinator? _updateRuntime;
    private EvlaVo.Services.Licensing.LicenseRevalidationScheduler? _licenseRevalidation;

    private bool _isQuitting;
    private bool _startMinimizedIntentThisLaunch;
    private Microsoft.UI.Xaml.DispatcherTimer? _transcriptionCleanupTimer;
    private int _gatedRuntimeStarted;

    private const int WarmUpBudgetSeconds = 5;
    private int _warmUpInFlight; // 0 idle, 1 started
    private bool _quitWaitInProgress;
    private TaskCompletionSource? _quitImageJobSkip;

    private static bool s_whisperVulkanUsable;
    private static bool _loggerBuiltWithSentry;

    internal static string LogDirectory => EvlaVo.Helpers.AppPaths.LogsDir;

    private static string DefaultSettingsPath => EvlaVo.Helpers.AppPaths.SettingsFile;

    /// <summary>
    /// Publishes whether the live logger was built with the Sentry sink.
    /// </summary>
    private static void PublishSentrySinkState() => EvlaVo.Helpers.SentrySinkState.Attached = _loggerBuiltWithSentry;

    // =========================================================================
    // Logger builder
    // =========================================================================

    private static Serilog.LoggerConfiguration BuildLoggerConfiguration()
    {
        // Called on every build, so a rebuild after the log files were deleted still gets an
        // existing directory.
        var logDir = EvlaVo.Helpers.AppPaths.EnsureLogs();
        // ControlledBy binds the minimum level to a shared switch, so the level can change later
        // without rebuilding the logger; the Debug sink is always present, unlike the file and
        // Sentry sinks.
        var config = new Serilog.LoggerConfiguration()
            .MinimumLevel.ControlledBy(EvlaVo.Helpers.LogLevelControl.Switch)
            .Enrich.With<EvlaVo.Services.System.ModelIdEnricher>()
            .WriteTo.Debug(
                outputTemplate: "[{Timestamp:HH:mm:ss} {Level:u3}] {Message:lj}{NewLine}{Exception}");

        // Main log file sink, daily rolling, 14 files kept.
        if (EvlaVo.Helpers.VerifiedLogFileHooks.AllowsFileSink(logDir)) config = config.WriteTo.File(
            System.IO.Path.Combine(logDir, "evlavo-.log"),
            outputTemplate: "{Timestamp:yyyy-MM-dd HH:mm:ss.fff} [{Level:u3}] {SourceContext}: {Message:lj}{NewLine}{Exception}",
            rollingInterval: Serilog.RollingInterval.Day,
            retainedFileCountLimit: 14,
            hooks: new EvlaVo.Helpers.VerifiedLogFileHooks());
        // Read at build time, so a logger built before SentryInitializer.TryInit has no Sentry
        // sink; the constructor calls TryInit first for this reason.
        _loggerBuiltWithSentry = EvlaVo.Services.System.SentryInitializer.IsInitialized;
        // A sub-logger keeps LogRedactionEnricher scoped to events bound for Sentry, so the file
        // and Debug sinks receive unredacted properties.
        if (_loggerBuiltWithSentry) config = config.WriteTo.Logger(lc => lc
            .Enrich.With<EvlaVo.Services.System.LogRedactionEnricher>()
            .WriteTo.Sentry(o =>
            {
                // Information and above become breadcrumbs attached to later events, while a Debug
                // message is dropped from Sentry entirely.
                o.MinimumBreadcrumbLevel = Serilog.Events.LogEventLevel.Information;
                // Only Error and Fatal are sent as events; a Warning, for example, appears only as
                // a breadcrumb.
                o.MinimumEventLevel = Serilog.Events.LogEventLevel.Error;
                // The SDK is initialized centrally by SentryInitializer.
                o.InitializeSdk = false;
            }));

        // The configuration is returned uncreated; each caller calls CreateLogger and assigns the
        // result to Serilog.Log.Logger itself.
        return config;
    }

    /// <summary>
    /// Deletes the app's log files (Help &gt; Reset Settings), then re-creates the
    /// Serilog pipeline so subsequent writes have an open file.
    /// </summary>
    internal static void ClearAndReinitializeLogs()
    {
        // Cleared before the pipeline is disposed, so observers never see the Sentry sink reported
        // as attached while no live logger holds it.
        EvlaVo.Helpers.SentrySinkState.Attached = false;
        // Disposing the current logger releases the open file handle, which lets the current day's
        // log file be deleted below.
        Serilog.Log.CloseAndFlush();
        // Refuse to delete through a reparse point.
        if (!EvlaVo.Helpers.VerifiedFileAccess.IsReparsePointOrUnreadable(LogDirectory))
        {
            // Only "*.log" files, never an unrelated file that happens to share the directory.
            foreach (var f in System.IO.Directory.GetFiles(LogDirectory, "*.log"))
            {
                // Each file is checked and deleted on its own, so one locked or unverifiable file
                // does not stop the rest from being removed.
                try { if (EvlaVo.Helpers.VerifiedFileAccess.IsVerifiedUnder(f, LogDirectory)) System.IO.File.Delete(f); }
                catch { /* locked or external — ignore */ }
            }
        }
        // A fresh file is opened by the new pipeline on its first write.
        Serilog.Log.Logger = BuildLoggerConfiguration().CreateLogger();
        PublishSentrySinkState();
        // Runs after the new logger is assigned, in the same order as in the constructor and
        // ReattachLogSinks.
        EvlaVo.Helpers.VerifiedLogFileHooks.ReportRefusal();
    }

    /// <summary>
    /// Rebuilds the live logger with its baseline sink set. Unlike
    /// <see cref="ClearAndReinitializeLogs"/> the files on disk are kept.
    /// </summary>
    internal static void ReattachLogSinks()
    {
        // Marked detached before the old pipeline is flushed and disposed.
        EvlaVo.Helpers.SentrySinkState.Attached = false;
        // Log files are left on disk; the new file sink appends to the current day's file.
        Serilog.Log.CloseAndFlush();
        Serilog.Log.Logger = BuildLoggerConfiguration().CreateLogger();
        PublishSentrySinkState();
        EvlaVo.Helpers.VerifiedLogFileHooks.ReportRefusal();
    }

    public App()
    {
        // Passing true requests initial ownership, but that ownership is granted only when
        // createdNew is true; otherwise another process already holds the mutex.
        _singleInstanceMutex = new Mutex(true, MutexName, out var createdNew);
        // When the mutex already exists, RestartHandoff may still take it over after a timeout;
        // only if that also fails does this process defer to the running instance.
        if (!createdNew && !EvlaVo.Helpers.RestartHandoff.TryTakeOverMutexAfterTimeout(_singleInstanceMutex))
        {
            ActivateExistingInstance();
            // Environment.Exit ends the process, so nothing after it runs in this branch.
            System.Environment.Exit(0);
            return;
        }

        // Set before any window exists; any failure is swallowed and the process continues with
        // its default DPI behavior.
        try { EvlaVo.Helpers.NativeInterop.SetProcessDpiAwarenessContext(EvlaVo.Helpers.NativeInterop.DPI_AWARENESS_CONTEXT_PER_MONITOR_AWARE_V2); }
        catch { /* best-effort DPI awareness */ }

        try { EvlaVo.Helpers.NativeInterop.SetCurrentProcessExplicitAppUserModelID("velopack.EvlaVoApp"); }
        catch { /* best-effort shell identity */ }

        // Apply the native Win32 menu theme (tray/taskbar context menus) and follow theme changes.
        ApplyNativeMenuTheme();
        // The handler is attached to a static event and never removed, so it lives for the whole
        // process.
        AppTheme.ThemeChanged += ApplyNativeMenuTheme;

        InitializeComponent();

        // Crash-report consent feeds the single central Sentry init.
        var crashOptIn = EvlaVo.Helpers.CrashOptInReader.Read(DefaultSettingsPath);
        // Must precede the logger build, because BuildLoggerConfiguration decides from
        // SentryInitializer.IsInitialized whether to attach the Sentry sink.
        EvlaVo.Services.System.SentryInitializer.TryInit(crashOptIn);

        EvlaVo.Helpers.AppPaths.EnsureLogs();
        EvlaVo.Helpers.AppPaths.EnsureRecordings();
        // The level switch is set before the logger exists, so even the first startup messages
        // follow the verbose-logging setting.
        EvlaVo.Helpers.LogLevelControl.Apply(EvlaVo.Helpers.VerboseLoggingReader.Read(DefaultSettingsPath));
        Serilog.Log.Logger = BuildLoggerConfiguration()
            .CreateLogger();
        PublishSentrySinkState();
        EvlaVo.Helpers.VerifiedLogFileHooks.ReportRefusal();

        // Uninstaller quit signal
        _uninstallQuitSignal = EvlaVo.Services.System.UninstallQuitSignal.Listen(() =>
        {
            Serilog.Log.Information("Graceful quit requested by the uninstaller");
            RequestQuit(EvlaVo.Services.GracefulQuitReason.Uninstall);
        });

        Serilog.Log.Information("EvlaVo starting up");
        Serilog.Log.Information("Session {Environment}", DiagnosticSnapshot.RenderLine(DiagnosticSnapshot.Collect(DefaultSettingsPath)));
        // Runs after the logger is assigned, so the previous restart's outcome reaches the file
        // and Sentry sinks.
        EvlaVo.Helpers.RestartHandoff.LogLastOutcome(Serilog.Log.Logger);
        EvlaVo.Helpers.ProcessPriorityTuner.Start();

        // Global crash handlers
        // Flush after logging so the fatal message is not lost on termination.
        UnhandledException += (_, e) =>
        {
            // The handler does not mark the exception handled, so after logging, sending to Sentry
            // with a two-second flush, and closing Serilog, WinUI still treats it as unhandled.
            Serilog.Log.Fatal(e.Exception, "WinUI unhandled exception: {Message}", e.Message);
            if (EvlaVo.Services.System.SentryInitializer.IsInitialized)
            {
                Sentry.SentrySdk.CaptureException(e.Exception);
                try { Sentry.SentrySdk.Flush(System.TimeSpan.FromSeconds(2)); } catch { }
            }
            Serilog.Log.CloseAndFlush();
        };

        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            // Non-Exception throw objects skip this block entirely, so they are neither logged nor
            // sent to Sentry.
            if (e.ExceptionObject is Exception ex)
            {
                Serilog.Log.Fatal(ex, "AppDomain unhandled exception");
                if (EvlaVo.Services.System.SentryInitializer.IsInitialized)
                {
                    Sentry.SentrySdk.CaptureException(ex);
                    try { Sentry.SentrySdk.Flush(System.TimeSpan.FromSeconds(2)); } catch { }
                }
                Serilog.Log.CloseAndFlush();
            }
        };

        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            // Logged as Error rather than Fatal and not flushed, because an unobserved task
            // exception does not end the process by default.
            Serilog.Log.Error(e.Exception, "Unobserved task exception");
            if (EvlaVo.Services.System.SentryInitializer.IsInitialized) Sentry.SentrySdk.CaptureException(e.Exception);
        };

        // ---------------------------------------------------------------------
        // DI container
        // ---------------------------------------------------------------------
        var services = new ServiceCollection();
        ConfigureServices(services);
        // Must be assigned before ConfigureGpuWarmup, which resolves services from it both
        // immediately and inside closures that run later.
        Services = services.BuildServiceProvider();

        ConfigureGpuWarmup();
    }

    /// <summary>
    /// Configures the GPU warm-up, the process-wide compute snapshot and the
    /// transcription speed check.
    /// </summary>
    private void ConfigureGpuWarmup()
    {
        // The marker is keyed to the current app version and display driver signature.
        var marker = new EvlaVo.Helpers.GpuWarmupMarker(
            EvlaVo.Helpers.GpuWarmupMarker.DefaultPath,
            EvlaVo.Helpers.GpuWarmupMarker.CurrentAppVersion(),
            EvlaVo.Helpers.GpuWarmupMarker.CurrentDriverSignature());
        // Applies any Whisper pin carried over from a restart handoff to this launch's marker.
        marker.AdoptCarriedWhisperPin(EvlaVo.Helpers.RestartHandoff.CarriedWhisperPin);

        // Lazy defers loading the bundled clip until the warm-up first asks for it; the default
        // thread-safe mode caches a null result too, so a missing clip is logged once, not on
        // every request.
        var selfTestClip = new Lazy<EvlaVo.Helpers.GpuSelfTestClip?>(() =>
        {
            var clip = EvlaVo.Helpers.GpuSelfTestClip.TryLoadBundled(out var reason);
            if (clip is null) Serilog.Log.ForContext<App>().Information("GPU self-test: {Reason} - the warm-up decodes silence only", reason);
            return clip;
        });

        var parakeetPlan = default(EvlaVo.Services.Transcription.GpuWarmup.ParakeetPlan);
        // The Parakeet plan is built only for the native launch mode on a supported machine; in
        // every other case parakeetPlan stays at its default value.
        if ((s_parakeetLaunchMode == EvlaVo.Services.Transcription.ParakeetLaunchMode.Native) && EvlaVo.Services.Transcription.ParakeetNativeProbe.IsSupported)
        {
            // Resolved under the application's base directory, not the working directory.
            var exe = System.IO.Path.Combine(System.AppContext.BaseDirectory, "runtimes", "win-x64", "parakeet-server.exe");
            // Passed unchanged to the plan as the expected weights hash.
            const string weightsSha = "0c834c36dfc2ceab0d25ade2633b7605b314ef0869dee45aa9716c7919e7b715"; // model.gguf
            var launcher = new EvlaVo.Services.Transcription.NativeParakeetServerLauncher();
            parakeetPlan = new EvlaVo.Services.Transcription.GpuWarmup.ParakeetPlan(
                launcher,
                Services.GetRequiredService<EvlaVo.Services.Transcription.ParakeetServerTranscriptionClient>(),
                exe,
                weightsSha,
                () =>
                {
                    // Any failure, an unknown install location or a missing directory yields null;
                    // otherwise the first *.gguf file is returned in filesystem enumeration order,
                    // which is unsorted.
                    try
                    {
                        var mgr = Services.GetRequiredService<EvlaVo.Services.Transcription.ModelDownloadManager>();
                        var loc = mgr.TryGetInstalledLocation(EvlaVo.Models.ParakeetCatalog.GgufDescriptor);
                        var dir = loc?.Path;
                        if (dir is null || !System.IO.Directory.Exists(dir)) return null;
                        return System.IO.Directory.EnumerateFiles(dir, "*.gguf").FirstOrDefault();
                    }
                    catch { return null; }
                },
                reason =>
                {
                    // GetService rather than GetRequiredService, so a missing server registration
                    // makes this fallback a no-op instead of throwing.
                    var server = Services.GetService<EvlaVo.Services.Transcription.ParakeetServerProcess>();
                    server?.RequestCpu(reason);
                });
        }

        // The clip is handed over as a delegate, so configuring the warm-up does not force the
        // Lazy to load it.
        EvlaVo.Services.Transcription.GpuWarmup.Instance.Configure(new(
            marker,
            s_whisperVulkanUsable,
            parakeetPlan,
            () => selfTestClip.Value));

        // Expose the live compute evidence to process-wide observers.
        EvlaVo.Helpers.LocalComputeSnapshot.Configure(() =>
        {
            // Runs each time the snapshot is requested; without a registered server, the Parakeet
            // evidence falls back to (false, null), which reports compute as Unverified.
            var server = Services.GetService<EvlaVo.Services.Transcription.ParakeetServerProcess>();
            var (proven, driver) = server?.GetLiveGpuEvidence() ?? (false, null);
            var cpu = EvlaVo.Helpers.LocalComputeSnapshot.EveryEngineCpu(
                EvlaVo.Helpers.WhisperBackendLog.CpuForSession(),
                server?.LaunchMode,
                Services.GetService<EvlaVo.Services.AIEnhancement.LocalEngine.OnThisPcEngine>()?.RunsOnProcessor);
            return new EvlaVo.Helpers.LocalComputeSnapshot(
                EvlaVo.Helpers.WhisperBackendLog.ResolvedCompute(),
                proven ? EvlaVo.Helpers.LocalCompute.Gpu : EvlaVo.Helpers.LocalCompute.Unverified,
                EvlaVo.Helpers.WhisperBackendLog.ObservedGpuName,
                driver,
                cpu);
        });

        // Wire the user-initiated transcription speed check.
        var speedStore = new EvlaVo.Helpers.TranscriptionSpeedStore(
            EvlaVo.Helpers.TranscriptionSpeedStore.DefaultPath,
            EvlaVo.Helpers.DisplayDriverSignature.Read());
        // Resolved once here, unlike the clip, which loads only when a speed check first needs it.
        var speedCheckPreparer = Services.GetRequiredService<EvlaVo.Services.Transcription.LocalModelPreparer>();
        // Loads from the default WAV and words paths, discards the failure reason, and caches
        // either the samples or null.
        var speedCheckClip = new Lazy<float[]?>(() =>
        {
            if (EvlaVo.Helpers.GpuSelfTestClip.TryLoad(
                    EvlaVo.Helpers.GpuSelfTestClip.DefaultWavPath,
                    EvlaVo.Helpers.GpuSelfTestClip.DefaultWordsPath,
                    out _) is {} clip) return clip.Samples;
            return null;
        });
        // sessionAligned is true for any resolved service that is not Whisper, including an
        // unresolved name. For Whisper it is true only when the loaded model name matches
        // case-insensitively: "base" with "Base" loaded passes, and "base" with "small" loaded
        // does not. gpuSelfTestRunning maps Parakeet to its own engine and every other runtime to
        // Whisper.
        EvlaVo.Services.Transcription.SpeechSpeedCheck.Configure(new(
            speedStore,
            getRequiredService: name =>
                speedCheckPreparer.TryResolve(name)?.Service,
            sessionAligned: name =>
                speedCheckPreparer.TryResolve(name)?.Service
                    is not EvlaVo.Services.Transcription.WhisperTranscriptionService whisper
                || string.Equals(whisper.LoadedModelName, name, System.StringComparison.OrdinalIgnoreCase),
            computeSnapshot: () => EvlaVo.Helpers.LocalComputeSnapshot.Current,
            maintenanceGate: Services.GetRequiredService<EvlaVo.Services.Maintenance.IMaintenanceGate>(),
            gpuSelfTestRunning: runtime => EvlaVo.Services.Transcription.GpuWarmup.Instance
                .IsSelfTestRunning(runtime == EvlaVo.Models.LocalRuntimeKind.Parakeet
                    ? EvlaVo.Helpers.GpuSelfTestEngine.Parakeet
                    : EvlaVo.Helpers.GpuSelfTestEngine.Whisper),
            loadClip: () => speedCheckClip.Value));
    }
}
