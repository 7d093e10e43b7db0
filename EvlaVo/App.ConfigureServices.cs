/*
 * Decides the GPU launch setup for the transcription engines, then fills the app's
 * dependency-injection container. The GPU acceleration flag is read from the settings file, and
 * the stored GPU self-test verdicts are read from a marker keyed to the app version and display
 * driver. Together they choose the Whisper load order and the Parakeet launch mode before any
 * service exists. Both results are kept in static fields and passed into the factories that need
 * them. Most factories take delegates that resolve services or read settings when they are called,
 * not when they are built, so those values stay current for the whole session.
 */
using System;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Threading.Tasks;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.Services;
using EvlaVo.Services.Transcription;
using EvlaVo.Services.Input;
using EvlaVo.Services.System;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Maintenance;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.AIEnhancement.Providers;
using EvlaVo.Services.AppMode;
using EvlaVo.Services.Data;
using EvlaVo.Services.Licensing;
using EvlaVo.Services.Context;
using EvlaVo.Services.TextProcessing;
using EvlaVo.Services.Http;
using EvlaVo.Services.Privacy;
using EvlaVo.ViewModels;
using EvlaVo.Services.Support;
using EvlaVo.Services.Updates;
using EvlaVo.Services.Legal;
using Microsoft.UI.Xaml;
using H.NotifyIcon;


namespace EvlaVo
{
    public partial class App
    {
        #region Application Composition & Lifetime Coordination

        /// <summary>
        /// Registers every service. Registration order does not affect resolution, so a factory may
        /// name a service registered further down. Any factory lambda runs only when its service is
        /// first resolved, after this method has returned.
        /// </summary>
        private static void ConfigureServices(Microsoft.Extensions.DependencyInjection.IServiceCollection services)
        {
            // Read straight from the settings file, because the GPU decisions below are needed
            // before SettingsService is registered or resolvable.
            var gpuAccelerationEnabled = EvlaVo.Helpers.GpuAccelerationReader.Read(DefaultSettingsPath);
            // The marker is tied to the running app version and current driver signature, so
            // stored verdicts are judged against both.
            var warmupMarker = new GpuWarmupMarker(
                GpuWarmupMarker.DefaultPath,
                GpuWarmupMarker.CurrentAppVersion(),
                GpuWarmupMarker.CurrentDriverSignature());

            // A true result means the driver signature differs from the one recorded, and the
            // marker has adopted it; the log then states that the old self-test results no longer
            // apply.
            if (warmupMarker.TryAdoptDriverChange())
            {
                Log.ForContext<App>().Information(
                    "Display driver changed since the GPU self-test last ran (now {DriverSignature}) - the stored self-test results no longer apply; each engine re-tests when GPU acceleration lets it",
                    GpuWarmupMarker.CurrentDriverSignature());
            }

            // A whisper_cpu_pin carried by a just-completed restart transaction becomes its
            // marker record before either verdict is read.
            warmupMarker.AdoptCarriedWhisperPin(RestartHandoff.CarriedWhisperPin);

            // Both verdicts are read only after the carried pin has been adopted, so a pin handed
            // over by a restart counts in this launch's decision.
            var whisperVerdict = warmupMarker.ReadVerdict(GpuSelfTestEngine.Whisper);
            var parakeetVerdict = warmupMarker.ReadVerdict(GpuSelfTestEngine.Parakeet);

            // Logged only when acceleration is on; with it off, CPU is used anyway and the pin
            // changes nothing.
            if (gpuAccelerationEnabled && whisperVerdict.PinsCpu)
            {
                Log.ForContext<App>().Information(
                    "Whisper GPU self-test {Outcome} for this app version on {GpuName} - pinning CPU-only load order until the next update, a display-driver change, or a toggle re-arm",
                    whisperVerdict.Outcome,
                    whisperVerdict.GpuName ?? "graphics card");
            }

            // GPU load order is requested only when acceleration is on and no CPU pin stands; the
            // returned launch carries a Vulkan probe result that may be null.
            var whisperLaunch = WhisperBackendLog.PinLoadOrder(
                gpuAccelerationEnabled && !whisperVerdict.PinsCpu);

            // Records whether the self-test verdict, not the user's setting, is what kept Whisper
            // on CPU.
            GpuToggleAvailability.RecordWhisperSelfTestApplied(
                gpuAccelerationEnabled && whisperVerdict.PinsCpu);

            // Parakeet is pinned to CPU if acceleration is off, if Whisper's probe found the
            // Vulkan loader missing, or if Parakeet's own verdict pins CPU. Example: acceleration
            // on, a clean Parakeet verdict, and a LoaderMissing probe still give PinnedCpu. A null
            // probe is compared as the enum's default value.
            var parakeetLaunchMode = (!gpuAccelerationEnabled
                || whisperLaunch.Probe.GetValueOrDefault() == VulkanSupport.LoaderMissing
                || parakeetVerdict.PinsCpu)
                ? ParakeetLaunchMode.PinnedCpu
                : ParakeetLaunchMode.Default;

            if (gpuAccelerationEnabled && parakeetVerdict.PinsCpu)
            {
                Log.ForContext<App>().Information(
                    "Parakeet GPU self-test {Outcome} for this app version on {GpuName} - the parakeet-server child starts on CPU until the next update, a display-driver change, or a toggle re-arm",
                    parakeetVerdict.Outcome,
                    parakeetVerdict.GpuName ?? "graphics card");
            }

            // Kept in statics so code outside the container can see the choices made for this
            // launch.
            s_parakeetLaunchMode = parakeetLaunchMode;
            // True only for a probe of exactly Available; null or any other probe result gives
            // false.
            s_whisperVulkanUsable = whisperLaunch.Probe == VulkanSupport.Available;
            GpuToggleAvailability.Record(whisperLaunch.Probe);

            services.AddSingleton<SettingsService>();
            services.AddSingleton<LegalAcceptanceService>();
            services.AddSingleton<DebugHeartbeat>();
            services.AddSingleton<HotkeyEventTrace>();
            services.AddSingleton<PasteDeliveryVerifier>();
            // Built explicitly because it needs HotkeyService, which is registered further down;
            // the provider resolves it on first use either way.
            services.AddSingleton<ClipboardService>(sp => new ClipboardService(
                sp.GetRequiredService<SettingsService>(),
                sp.GetRequiredService<HotkeyService>(),
                sp.GetRequiredService<PasteDeliveryVerifier>()));
            services.AddSingleton<LauncherDiscovery>();
            services.AddSingleton<AutostartRegistrationService>();
            services.AddSingleton<IUpdateService, UpdateService>();
            services.AddSingleton<IUpdateScheduler, UpdateScheduler>();
            services.AddSingleton<IInstallSourceReporter, InstallSourceReporter>();
            services.AddSingleton<AutoUpdateInstaller>();
            services.AddSingleton<UpdateRuntimeCoordinator>();
            // Resolves to the running App instance through Application.Current, so lifetime
            // requests reach this object.
            services.AddSingleton<IAppLifetime>(_ => (App)Current);
            services.AddTransient<UpdateViewModel>();
            services.AddSingleton<IMaintenanceGate, MaintenanceGate>();
            // The two delegates are read when a restart is requested: whether an update is being
            // applied, and the Whisper pin to carry into the next launch.
            services.AddSingleton<AppRestartService>(sp => new AppRestartService(
                sp.GetRequiredService<SettingsService>(),
                sp.GetRequiredService<IMaintenanceGate>(),
                sp.GetRequiredService<IAppLifetime>(),
                sp.GetRequiredService<LauncherDiscovery>(),
                () => sp.GetRequiredService<IUpdateService>().IsApplyInFlight,
                () => GpuWarmup.Instance.WhisperPinToCarry));
            // Each busy check goes through App.Services with GetService and null-propagation, so a
            // container not yet built or a service not registered reads as not busy instead of
            // throwing.
            MaintenanceSourcesWiring.Register(
                services,
                () => Views.Pages.AudioTranscribePage.IsTranscribing,
                () => Services?.GetService<ViewModels.MainViewModel>()?.IsRecordingPipelineBusy == true,
                () =>
                    Services?.GetService<ModelDownloadManager>()?.IsDownloading == true
                    || Services?.GetService<LocalModelStore>()?.IsDownloading == true,
                () => Services?.GetService<ClipboardService>()?.IsRestorePending == true,
                () => Services?.GetService<ImageGenerationJobService>()?.IsRunning == true);
            services.AddSingleton<AudioDeviceManager>();
            services.AddSingleton<RecordingDeviceSelectionService>();
            services.AddSingleton<SpeechCutTracker>();
            services.AddTransient<MicrophoneCheckRecorder>();
            // Each call of the registered delegate resolves a fresh transient recorder, so a
            // consumer can start a new microphone check without holding on to an old one.
            services.AddSingleton<Func<MicrophoneCheckRecorder>>(sp => () => sp.GetRequiredService<MicrophoneCheckRecorder>());
            // The ledger uses the device manager's cached name lookup and its fresh refresh,
            // without holding a reference to the manager itself.
            services.AddSingleton<RecordingDeviceLedger>(sp =>
            {
                var devices = sp.GetRequiredService<AudioDeviceManager>();
                return new RecordingDeviceLedger(
                    devices.FindCachedName,
                    () => devices.RefreshDevicesFreshAsync());
            });
            // The start policy is a delegate, so every decision uses the current settings and
            // license status.
            services.AddSingleton<StandingCaptureService>(sp =>
            {
                var settings = sp.GetRequiredService<SettingsService>();
                var license = sp.GetRequiredService<LicenseService>();
                return new StandingCaptureService(
                    sp.GetRequiredService<RecordingDeviceSelectionService>(),
                    () =>
                    {
                        bool licenseAllows;
                        // Any exception while reading the cached license status counts as
                        // recording blocked, so standing capture does not start when the license
                        // state is unknown.
                        try { licenseAllows = !LicenseService.IsRecordingBlocked(license.GetCachedStatus()); }
                        catch { licenseAllows = false; }

                        return StandingCapturePolicy.ShouldStart(
                            settings.GetBool("instantRecordingEnabled", true),
                            settings.GetBool("hasCompletedOnboarding", false),
                            true,
                            licenseAllows);
                    });
            });
            services.AddSingleton<AudioRecorderService>();
            services.AddSingleton<RecordingAudioPreparation>();
            services.AddSingleton<SoundFeedbackService>();
            services.AddSingleton<SystemAudioMuteService>();
            services.AddSingleton<AudioFileProcessor>();
            // IActiveWindowService maps to the ActiveWindowService singleton, so the observer and
            // other users share one window tracker.
            services.AddSingleton<WatchdogForegroundObserver>(sp =>
                new WatchdogForegroundObserver(sp.GetRequiredService<IActiveWindowService>()));
            services.AddSingleton<HotkeyService>(sp => new HotkeyService(
                sp.GetRequiredService<SettingsService>(),
                sp.GetRequiredService<WatchdogForegroundObserver>()));
            services.AddSingleton<DictionaryTransfer>();
            services.AddSingleton<ImportExportService>();
            services.AddSingleton<ApiKeyManager>();
            // Adds the named HTTP clients used below, among them "licensing".
            EvlaVoHttpClients.Register(services);
            // The service gets a factory delegate instead of a client, so it can create a fresh
            // "licensing" client for each use; trial stamps are kept in the registry store.
            services.AddSingleton<LicenseService>(sp =>
            {
                var factory = sp.GetRequiredService<System.Net.Http.IHttpClientFactory>();
                var s = sp.GetRequiredService<SettingsService>();
                return new LicenseService(
                    () => factory.CreateClient("licensing"), s,
                    trialStampStore: new RegistryTrialStampStore());
            });
            services.AddSingleton<LicenseRevalidationScheduler>();
            services.AddSingleton<WhisperTranscriptionService>();
            services.AddSingleton<VoiceActivityDetectionService>();
            // AppPaths.EnsureModels is called when the factory runs, so the models folder exists
            // before the manager uses it.
            services.AddSingleton<ModelDownloadManager>(sp =>
                new ModelDownloadManager(sp.GetRequiredService<IHttpClientFactory>(), AppPaths.EnsureModels()));
            // Built-in model files go in an "llm" subfolder of the models folder; the store is
            // told when exclusive maintenance is active.
            services.AddSingleton<LocalModelStore>(sp =>
                new LocalModelStore(sp.GetRequiredService<IHttpClientFactory>(),
                                    System.IO.Path.Combine(AppPaths.EnsureModels(), "llm"),
                                    isExclusiveMaintenanceActive: IsExclusiveMaintenanceActive));

            // Launch mode is fixed from the GPU flag at construction and stays that way for the
            // life of this singleton, unlike the reasoning flag below.
            services.AddSingleton<OnThisPcEngine>(sp =>
                new OnThisPcEngine(
                    sp.GetRequiredService<LocalModelStore>(),
                    sp.GetRequiredService<IHttpClientFactory>(),
                    launchMode: gpuAccelerationEnabled ? LlamaLaunchMode.Default : LlamaLaunchMode.CpuOnly,
                    // Read per request: this engine is a singleton, so a reasoning
                    // toggle captured once at construction would be dead for the whole session.
                    isReasoningEnabled: () => sp.GetRequiredService<SettingsService>()
                        .GetBool("builtInThinkingEnabled", false)));
            // Every callback resolves its services when called, which lets adoption reach
            // EnhancementViewModel and AIEnhancementService without building them at construction.
            services.AddSingleton<BuiltInModelAdoption>(sp =>
            {
                var onThisPc = sp.GetRequiredService<OnThisPcEngine>();
                return new BuiltInModelAdoption(
                    sp.GetRequiredService<SettingsService>(),
                    sp.GetRequiredService<LocalModelStore>(),
                    useModel: id =>
                    {
                        // The order matters: the view model takes the model first, the service is
                        // pointed at the built-in provider and model, then the settings
                        // are reloaded before enhancement is switched on, so the reload does not
                        // overwrite the new selection.
                        var vm = sp.GetRequiredService<EnhancementViewModel>();
                        vm.UseBuiltInModel(id);
                        var svc = sp.GetRequiredService<AIEnhancementService>();
                        svc.SelectedProvider = AIProvider.OnThisPc;
                        svc.SelectedModel = id;
                        vm.ReloadFromSettings();
                        vm.IsEnabled = true;
                    },
                    startFirstUseCheck: onThisPc.StartFirstUseCheck,
                    () =>
                    {
                        sp.GetRequiredService<EnhancementViewModel>().ReloadFromSettings();
                        sp.GetRequiredService<AIEnhancementService>().SyncOnThisPcResidency();
                    },
                    activeTextProvider: () => sp.GetRequiredService<AIEnhancementService>()
                        .ActiveTextProvider(),
                    activeBuiltInModel: () => sp.GetRequiredService<AIEnhancementService>()
                        .ActiveBuiltInModel(),
                    activePromptIsImage: () => sp.GetRequiredService<AIEnhancementService>()
                        .GetActivePrompt()?.IsImageGeneration == true,
                    promptThatWillRun: () => PromptThatWillRun.Route(
                        sp.GetRequiredService<AIEnhancementService>(),
                        sp.GetRequiredService<SettingsService>(),
                        sp.GetRequiredService<EnhancementViewModel>().IsEnabled),
                    setupOpen: () => MainWindowInstance?.IsOnboarding == true,
                    syncResidency: () =>
                        sp.GetRequiredService<AIEnhancementService>().SyncOnThisPcResidency(),
                    onThisPc.WhenFirstUseWorkSettledAsync);
            });
            // The first of two ILocalTranscriptionRuntime registrations. Resolving the service
            // type alone gives the last registered (Parakeet); an enumeration of the registrations
            // gives both.
            services.AddSingleton<ILocalTranscriptionRuntime, WhisperLocalRuntime>();
            var parakeetServerAvailable = true;
            if (parakeetServerAvailable)
            {
                // One client instance serves both the server process's readiness probe and the
                // backend coordinator.
                services.AddSingleton<ParakeetServerTranscriptionClient>(sp =>
                    new ParakeetServerTranscriptionClient(sp.GetRequiredService<IHttpClientFactory>()));
                services.AddSingleton<ParakeetServerProcess>(sp =>
                {
                    var client = sp.GetRequiredService<ParakeetServerTranscriptionClient>();
                    var launcher = new NativeParakeetServerLauncher();
                    // Lets the process check a base URI through the shared client, with
                    // cancellation passed through.
                    Func<System.Uri, System.Threading.CancellationToken, Task<bool>> probe =
                        (baseUri, ct) => client.ProbeAsync(baseUri, ct);

                    // Uses the Parakeet launch mode chosen above, so a CPU pin or a missing Vulkan
                    // loader keeps the child process on CPU.
                    return new ParakeetServerProcess(
                        launcher,
                        probe,
                        launchMode: parakeetLaunchMode);
                });
                // The coordinator gets the models folder and the parakeet-server.exe path under
                // the app's runtimes\win-x64 folder.
                services.AddSingleton<IParakeetPcppBackend>(sp => new ParakeetBackendCoordinator(
                    sp.GetRequiredService<ModelDownloadManager>(),
                    sp.GetRequiredService<ParakeetServerProcess>(),
                    sp.GetRequiredService<ParakeetServerTranscriptionClient>(),
                    AppPaths.EnsureModels(),
                    Path.Combine(AppContext.BaseDirectory, "runtimes", "win-x64", "parakeet-server.exe")));
            }

            services.AddSingleton<ParakeetTranscriptionService>(sp =>
            {
                var compiledSupported = true;
                // GetService, not GetRequiredService, so a missing backend registration yields
                // null instead of an exception.
                var preparedBackend = sp.GetService<IParakeetPcppBackend>();

                return new ParakeetTranscriptionService(
                    compiledSupported,
                    null,
                    preparedBackend);
            });
            services.AddSingleton<ILocalTranscriptionRuntime>(sp => new ParakeetLocalRuntime(
                sp.GetRequiredService<ParakeetTranscriptionService>(),
                sp.GetService<IParakeetPcppBackend>()));

            services.AddSingleton<LocalModelPreparer>();

            services.AddSingleton<TranscriptionServiceRegistry>();

            // One SQLite database file; the context factory is a singleton so each caller creates
            // and disposes its own short-lived contexts.
            services.AddDbContextFactory<EvlaVoDbContext>(options =>
                options.UseSqlite($"Data Source={AppPaths.DatabaseFile}"),
                ServiceLifetime.Singleton);
            // The dedup key is fetched from settings on each call, and GetOrCreate makes one there
            // when none exists yet.
            services.AddSingleton<ReferencePersistence>(sp => new ReferencePersistence(
                sp.GetRequiredService<IDbContextFactory<EvlaVoDbContext>>(), AppPaths.ReferencesDir,
                getDedupKey: () => ReferenceDedupKey.GetOrCreate(sp.GetRequiredService<SettingsService>())));
            services.AddSingleton<TranscriptionHistoryService>();
            services.AddSingleton<LifetimeMetricsService>();
            services.AddSingleton<UsageDays>();
            services.AddSingleton<FoundUsReport>();
            services.AddSingleton<CsvExportService>();
            // Cleanup is given every folder it may prune, including the system temp folder, plus
            // the database file.
            services.AddSingleton<TranscriptionCleanupService>(sp => new TranscriptionCleanupService(
                sp.GetRequiredService<TranscriptionHistoryService>(),
                sp.GetRequiredService<SettingsService>(),
                sp.GetRequiredService<RetainedWavLedger>(),
                sp.GetRequiredService<ImageGenerationJobService>(),
                AppPaths.RecordingsDir,
                AppPaths.ReportsDir,
                Path.GetTempPath(),
                AppPaths.ImagesDir,
                AppPaths.DatabaseFile));
            services.AddSingleton<CustomVocabularyService>();

            services.AddSingleton<GdprExportService>();
            // Erasure first passes the maintenance gate. Reference persistence is quiesced with a
            // five-second limit before the delete pass and resumed after it.
            services.AddSingleton<DataErasureService>(sp => new DataErasureService(
                sp.GetRequiredService<IMaintenanceGate>(),
                sp.GetRequiredService<IDbContextFactory<EvlaVoDbContext>>(),
                sp.GetRequiredService<SettingsService>(),
                Path.GetTempPath(),
                null,
                null,
                null,
                null,
                () => sp.GetRequiredService<ReferencePersistence>()
                    .QuiesceAsync(TimeSpan.FromSeconds(5)),
                () => sp.GetRequiredService<ReferencePersistence>().ResumeCleanup(),
                100,
                10000,
                // Fail-closed container override: the erasure is not reported success
                // unless any resident llama-server is stopped, nor unless the
                // Parakeet engine's child has quiesced.
                async () =>
                {
                    // A missing built-in engine counts as stopped; otherwise its erasure shutdown
                    // must report success.
                    var onThisPc = sp.GetService<OnThisPcEngine>();
                    var llamaStopped = onThisPc == null
                        || await onThisPc.TryShutdownForErasureAsync().ConfigureAwait(false);
                    var pcpp = sp.GetService<IParakeetPcppBackend>();

                    // With no Parakeet backend, the Whisper GPU self-test is cancelled and waited
                    // on, so its marker write lands before the delete pass if possible. A timeout
                    // is only logged and does not change the result.
                    if (pcpp == null)
                    {
                        GpuWarmup.Instance.Cancel(GpuWarmupCancelReason.DataErasure);

                        if (!await GpuWarmup.Instance.WaitForWhisperQuiesceAsync(GpuWarmup.QuiesceConfirmBudget)
                                .ConfigureAwait(false))
                        {
                            Log.Warning(
                                "erasure: the Whisper GPU self-test did not end within {Seconds:F0}s of cancellation - its marker write may land after the delete pass",
                                GpuWarmup.QuiesceConfirmBudget.TotalSeconds);
                        }

                        return llamaStopped;
                    }

                    // Parakeet quiescence is awaited first, so it runs even when llama-server did
                    // not stop; both must succeed for a true result.
                    return await pcpp.TryQuiesceForErasureAsync().ConfigureAwait(false) && llamaStopped;
                }));

            services.AddSingleton<ChangelogParser>();
            // The default provider registry includes the on-device engine, so it can be chosen
            // like any other provider.
            services.AddSingleton<AIProviderRegistry>(sp => AIProviderRegistry.CreateDefault(
                sp.GetRequiredService<OnThisPcEngine>()));

            // If the Windows language detector is unavailable, the cause is logged once through
            // this callback and the reply-language checks stay off for the session.
            services.AddSingleton<ITextLanguageDetector>(_ => new TextLanguageDetector(
                cause => Log.Warning(
                    "Windows' language detector is unavailable ({Cause}); the E-mail / Chat and translation reply-language checks are off for this session",
                    cause)));

            services.AddSingleton<AIEnhancementService>();
            services.AddSingleton<ImageGenerationJobService>();
            services.AddSingleton<EvlaVo.Services.AIEnhancement.PromptDetectionService>();
            services.AddSingleton<ActiveWindowService>();
            // Maps the interface to the concrete singleton so both resolve to the same instance,
            // not two window trackers.
            services.AddSingleton<IActiveWindowService>(sp => sp.GetRequiredService<ActiveWindowService>());
            services.AddSingleton<AppModeManager>();
            services.AddSingleton<ScreenCaptureService>();
            services.AddSingleton<SelectedTextService>();
            services.AddSingleton<TranscriptionOutputFilter>();
            services.AddSingleton<FillerWordManager>();
            services.AddSingleton<TranscriptionTextFormatter>();
            services.AddSingleton<WordReplacementService>();
            services.AddSingleton<TextPipelineRunner>();
            services.AddSingleton<TranscriptionHistoryWriter>();
            services.AddSingleton<RedoCoordinator>();
            services.AddSingleton<RetainedWavLedger>();
            // Disposal of a replaced recording runs in the background through the ledger;
            // keepRecordingsForDebug is read at each disposal, so changing it takes effect without
            // a restart.
            services.AddSingleton<LastRecordingSlot>(sp =>
            {
                var ledger = sp.GetRequiredService<RetainedWavLedger>();
                var settings = sp.GetRequiredService<SettingsService>();

                return new LastRecordingSlot(ledger, (path, reason) => RetainedWavDisposal.DisposeInBackground(
                    path,
                    ledger,
                    settings.GetBool("keepRecordingsForDebug", false),
                    reason));
            });
            services.AddSingleton<FirstUseEnhancementFollowUp>();
            services.AddSingleton<MainViewModel>();
            services.AddSingleton<ModelManagementViewModel>();
            services.AddSingleton<SettingsViewModel>();
            services.AddSingleton<HistoryViewModel>();
            services.AddSingleton<EnhancementViewModel>();
            // Registered as a singleton, so the same dialog instance is handed out on every
            // resolve.
            services.AddSingleton<EvlaVo.Views.Dialogs.RetiredModelSwitchDialog>();
            services.AddSingleton<DictionaryViewModel>();
            services.AddSingleton<AppModeSetupCoordinator>();
            // Transient, so each resolve builds a new license view model with fresh state.
            services.AddTransient<LicenseViewModel>();
        }
        #endregion
    }
}
