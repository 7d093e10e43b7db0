using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.UI.Xaml;
using Microsoft.Win32;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Models.Enums;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Data;
using EvlaVo.Services.Input;
using EvlaVo.Services.Legal;
using EvlaVo.Services.Licensing;
using EvlaVo.Services.System;
using EvlaVo.Services.Transcription;
using EvlaVo.Services.Updates;
using EvlaVo.ViewModels;

namespace EvlaVo;

public partial class App
{
    // A recording key held at least this long is push-to-talk: its release stops the recording.
    private static readonly TimeSpan PushToTalkHold = TimeSpan.FromMilliseconds(400);
    private DateTime _recordKeyDownUtc;

    protected override async void OnLaunched(LaunchActivatedEventArgs args)
    {
        _startMinimizedIntentThisLaunch = Environment.GetCommandLineArgs().Contains("--minimized");
        var settings = Services.GetRequiredService<SettingsService>();
        _dbFactoryForSeed = Services.GetRequiredService<IDbContextFactory<EvlaVoDbContext>>();
        _databaseCreatedThisLaunch = EvlaVoDbContext.EnsureCreated(_dbFactoryForSeed);

        var vm = _viewModel;
        _imageJobService = Services.GetRequiredService<ImageGenerationJobService>();
        _pcppBackend = Services.GetService<IParakeetPcppBackend>();
        _onThisPcEngine = Services.GetRequiredService<OnThisPcEngine>();
        // A built-in model pick whose download had not finished goes on.
        _ = Services.GetRequiredService<BuiltInModelAdoption>().ResumePending();
        BackgroundDownloads.Instance.RestartRequested += key => _ = DownloadModelAgainAsync(key);
        vm.ShowTranscriptionRetryPickerRequested += ShowTranscriptionRetryPicker;
        vm.ShowModelPickerRequested += ShowRedoModelPicker;
        vm.ShowImageOptionsPickerRequested += ShowImageOptionsPicker;
        vm.ShowRedoChoiceRequested += ct => ShowPickerDialogAsync<RedoChoice?>(vm, "Redo choice", ct, async root =>
            await new Microsoft.UI.Xaml.Controls.ContentDialog
            {
                XamlRoot = root,
                Title = "Redo",
                Content = "Transcribe the last recording again, or enhance its text again?",
                PrimaryButtonText = "Transcribe again",
                SecondaryButtonText = "Enhance again",
                CloseButtonText = "Cancel",
            }.ShowAsync() switch
            {
                Microsoft.UI.Xaml.Controls.ContentDialogResult.Primary => RedoChoice.Transcribe,
                Microsoft.UI.Xaml.Controls.ContentDialogResult.Secondary => RedoChoice.Enhance,
                _ => null,
            });
        vm.GpuSelfTestRefused += refusal => _mainWindow?.DispatcherQueue.TryEnqueue(() => _ = ShowGpuSelfTestRefusalRestartOffer(refusal));

        CreateMainWindow();
        // The terms dialog needs a shown window, so a pending prompt overrides the minimized start.
        var legal = Services.GetRequiredService<LegalAcceptanceService>();
        if (!_startMinimizedIntentThisLaunch || !legal.BundleHealthy || legal.RequiresPromptAtStartup())
            _mainWindow!.Activate();
        SetupTrayIcon(vm);
        SetupMiniRecorder(vm);

        _hotkeyService = Services.GetRequiredService<HotkeyService>();
        // The hold is timed when the key moves, not when the UI thread gets to it.
        _hotkeyService.Pressed += role =>
        {
            if (role == HotkeyRole.Recording) _recordKeyDownUtc = DateTime.UtcNow;
            OnUi(() => OnHotkey(vm, role, true, TimeSpan.Zero));
        };
        _hotkeyService.Released += role =>
        {
            var held = DateTime.UtcNow - _recordKeyDownUtc;
            OnUi(() => OnHotkey(vm, role, false, held));
        };
        _hotkeyService.PromptHotkeyPressed += id => OnUi(() => vm.ToggleRecordAsync(id));
        await _hotkeyService.StartAsync();
        RegisterPromptHotkeys();
        Services.GetRequiredService<HotkeyEventTrace>().Start();
        Services.GetRequiredService<DebugHeartbeat>().Start();

        _standingCaptureService = Services.GetRequiredService<StandingCaptureService>();
        _ = _standingCaptureService.EnsureHealthyAsync("startup");
        SystemEventsSubscription.Add(() =>
        {
            SystemEvents.PowerModeChanged += OnPowerModeChanged;
            SystemEvents.SessionSwitch += OnSessionSwitch;
        });

        // The seed and the metrics row come before the first cleanup pass, which stamps into that row.
        var factory = _dbFactoryForSeed;
        var created = _databaseCreatedThisLaunch;
        await Task.Run(() => SeedDictionary(factory, settings, created));
        StartTranscriptionCleanupTimer();
        _ = InitializeLifetimeMetricsAndRunStartupCleanupAsync();

        if (!await EnsureLegalAcceptedAtStartupAsync()) return;
        await ShowWhatsNewIfNeededAsync();
    }

    // The update runtime reports the install to the licence server, and the tryout and the licence
    // checks stand behind the terms: they start once, when the legal gate has passed.
    private void StartGatedRuntime()
    {
        if (Interlocked.Exchange(ref _gatedRuntimeStarted, 1) != 0) return;
        _updateRuntime = Services.GetRequiredService<UpdateRuntimeCoordinator>();
        _updateRuntime.Start();
        // The tryout begins on the first run; the tattoo keeps later launches from restarting it.
        Services.GetRequiredService<LicenseService>().StartTryout();
        _licenseRevalidation = Services.GetRequiredService<LicenseRevalidationScheduler>();
        _licenseRevalidation.Start();
    }

    // The downloads card's Download on a stopped row: the model comes down again in the background.
    private static async Task DownloadModelAgainAsync(string key)
    {
        // A built-in AI model row was a pick of that model: it is picked again.
        if (LocalModelCatalog.Find(key) is not null) _ = Services.GetRequiredService<BuiltInModelAdoption>().Start(key);
        if (PredefinedModels.Find(key) is not { } model) return;
        using var cancel = new CancellationTokenSource();
        using var row = BackgroundDownloads.Instance.Begin(model.Name, model.DisplayName, model.FileSizeBytes, cancel.Cancel, false);
        try
        {
            await Services.GetRequiredService<ModelDownloadManager>()
                .DownloadModelAsync(model, new SynchronousProgress<double>(row.Report), cancel.Token);
        }
        catch (Exception ex)
        {
            Serilog.Log.Warning(ex, "Download of {Model} failed", model.Name);
        }
    }

    private void OnUi(Func<Task> action) => _mainWindow?.DispatcherQueue.TryEnqueue(async () =>
    {
        try { await action(); }
        catch (Exception ex) { Serilog.Log.Error(ex, "Hotkey action failed"); }
    });

    private Task OnHotkey(MainViewModel vm, HotkeyRole role, bool down, TimeSpan held)
    {
        switch (role)
        {
            case HotkeyRole.Recording when down:
                return vm.ToggleRecordAsync();
            case HotkeyRole.Recording when vm.RecordingState is RecordingState.Recording or RecordingState.Starting && held >= PushToTalkHold:
                return vm.ToggleRecordAsync(pushToTalk: true);
            case HotkeyRole.PasteLast when down && !string.IsNullOrEmpty(vm.LastTranscription):
                return Services.GetRequiredService<ClipboardService>().PasteAsync(vm.LastTranscription, NativeInterop.GetForegroundWindow());
            case HotkeyRole.RedoLast when down:
                return vm.RedoOrRetryLastAsync();
            case HotkeyRole.GenerateImage when down:
                vm.RequestNewImageGeneration();
                break;
        }
        return Task.CompletedTask;
    }
}
