/*
 * Tests the retry of the last transcription, which `MainViewModel` runs against a retry context
 * armed on `RedoCoordinator`. The tests use a real DI container over a temp directory, hook the
 * view model's message and picker events, and call `RetryTranscriptionAsync` to check each case.
 * The cases are refusal gates, a cancelled picker, a failed retry that re-arms, a silent take, and
 * an ended tryout.
 */
using EvlaVo.Models.Enums;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Licensing;
using EvlaVo.Services.System;
using EvlaVo.Services.Transcription;
using EvlaVo.Tests.Licensing;
using EvlaVo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using NAudio.Wave;
using Xunit;

namespace EvlaVo.Tests.ViewModels;

/// <summary>
/// Tests in the same xUnit collection never run in parallel, so these tests don't overlap with
/// others that share app services.
/// </summary>
[Collection("App.Services")]
public class RetryTranscriptionTests
{
    private sealed class PlainHttp : IHttpClientFactory
    {
        /// <summary>
        /// Ignores the name and returns a new default client on each call.
        /// </summary>
        public HttpClient CreateClient(string name) => new();
    }

    /// <summary>
    /// xUnit makes a new instance for each test, so each test gets its own directory for settings,
    /// models and takes.
    /// </summary>
    private readonly string _dir = Directory.CreateTempSubdirectory("evlavo-retry-").FullName;
    private readonly MainViewModel _vm;
    private readonly RedoCoordinator _redo;
    /// <summary>
    /// Handed to `LicenseService`; a test writes to it to move the tryout's end into the past.
    /// </summary>
    private readonly LicenseServiceTests.Stamp _tryout = new(null);
    private readonly List<string> _messages = [];
    private readonly List<MainViewModel.TranscriptionRetryPickerRequest> _pickers = [];
    /// <summary>
    /// The picker handler returns this selection; while it stays null, the picker answers as if the
    /// user cancelled.
    /// </summary>
    private MainViewModel.TranscriptionRetrySelection? _selection;

    public RetryTranscriptionTests()
    {
        var models = Directory.CreateDirectory(Path.Combine(_dir, "models")).FullName;
        var services = new ServiceCollection()
            .AddSingleton<IHttpClientFactory, PlainHttp>()
            .AddSingleton(new SettingsService(Path.Combine(_dir, "settings.json")))
            .AddSingleton<RedoCoordinator>()
            .AddSingleton<RetainedWavLedger>()
            .AddSingleton(sp => new LastRecordingSlot(sp.GetRequiredService<RetainedWavLedger>(), (_, _) => { }))
            .AddSingleton<ApiKeyManager>()
            .AddSingleton<LocalModelPreparer>()
            .AddSingleton<TranscriptionServiceRegistry>()
            .AddSingleton(sp => new LicenseService(() => new HttpClient(), sp.GetRequiredService<SettingsService>(), _tryout))
            .AddSingleton<VoiceActivityDetectionService>()
            .AddSingleton(sp => new ModelDownloadManager(sp.GetRequiredService<IHttpClientFactory>(), models))
            .AddSingleton<MainViewModel>()
            .BuildServiceProvider();
        _vm = services.GetRequiredService<MainViewModel>();
        _redo = services.GetRequiredService<RedoCoordinator>();
        // As at the first launch: the tryout begins, and with it recording.
        services.GetRequiredService<LicenseService>().StartTryout();
        // Only the message text is kept, so tests can compare the exact sequence of messages.
        _vm.MiniRecorderMessage += (text, _, _) => _messages.Add(text);
        // Each picker request is recorded, then answered at once with the current `_selection`.
        _vm.ShowTranscriptionRetryPickerRequested += (request, _) =>
        {
            _pickers.Add(request);
            return Task.FromResult(_selection);
        };
    }

    /// <summary>
    /// Sets a retry context that asks for "ggml-small-q8_0" in "en". That model is never installed
    /// here, so the picker has to offer a different one.
    /// </summary>
    private MainViewModel.TranscriptionRetryContext Arm(string wav)
    {
        var ctx = new MainViewModel.TranscriptionRetryContext(wav, "ggml-small-q8_0", "en", "", null, 0, false);
        _redo.LastRetryContext = ctx;
        return ctx;
    }

    private string Wav(bool silent = false)
    {
        var path = Path.Combine(_dir, "take.wav");
        // Writes 44 zero bytes by default.
        File.WriteAllBytes(path, new byte[44]);
        // A muted microphone's take: a second of zero samples.
        if (silent)
            using (var w = new WaveFileWriter(path, new WaveFormat(16000, 16, 1))) w.Write(new byte[32000], 0, 32000);
        return path;
    }

    /// <summary>
    /// Lets "ggml-base" appear as an installed model. The engine still rejects this file, so a
    /// retry that reaches it ends with "Unknown speech model".
    /// </summary>
    private void InstallBaseModel() => File.WriteAllBytes(Path.Combine(_dir, "models", "ggml-base.bin"), "lmgg\0\0\0\0"u8.ToArray());

    [Fact]
    public async Task GatesRefuseBeforeThePickerOpens()
    {
        // With no retry context armed, the call returns without any message.
        await _vm.RetryTranscriptionAsync();
        Assert.Empty(_messages);

        var ctx = Arm(Wav());
        // While a transcription is running, the retry is refused silently and the context stays
        // armed.
        _vm.RecordingState = RecordingState.Transcribing;
        await _vm.RetryTranscriptionAsync();
        Assert.Same(ctx, _redo.LastRetryContext);

        _vm.RecordingState = RecordingState.Idle;
        await _vm.RetryTranscriptionAsync();
        Assert.Equal(new[] { "No transcription model available" }, _messages);
        Assert.Same(ctx, _redo.LastRetryContext);

        // A context whose take file is missing is cleared, and the picker never opens at any of
        // these gates.
        Arm(Path.Combine(_dir, "gone.wav"));
        await _vm.RetryTranscriptionAsync();
        Assert.Equal("Recording no longer available", _messages[^1]);
        Assert.Null(_redo.LastRetryContext);
        Assert.Empty(_pickers);
    }

    [Fact]
    public async Task CancelledPickerKeepsTheRetryArmedAndCanOpenAgain()
    {
        InstallBaseModel();
        var ctx = Arm(Wav());
        await _vm.RetryTranscriptionAsync();
        // Both calls open the picker, which shows that cancelling leaves the retry armed.
        await _vm.RetryTranscriptionAsync();
        Assert.Equal(2, _pickers.Count);
        var request = _pickers[0];
        // Only installed models are offered. The installed one is preselected, while the requested
        // model is still shown by its display name.
        Assert.Equal(new[] { "ggml-base" }, request.Models.Select(m => m.Name));
        Assert.Equal(("ggml-base", "Whisper Small", "en"),
            (request.PreselectedModelName, request.RequestedModelDisplayName, request.PreselectedLanguage));
        Assert.Same(ctx, _redo.LastRetryContext);
        Assert.Equal(ArmedAffordance.Retry, _vm.ArmedAffordance);
    }

    [Fact]
    public async Task FailedRetryRearmsWithTheUsersPicks()
    {
        InstallBaseModel();
        Arm(Wav());
        _selection = new("ggml-base", "de");
        await _vm.RetryTranscriptionAsync();
        // After the retry fails, the context is re-armed with the user's model and language picks,
        // and the state returns to Idle.
        var rearmed = _redo.LastRetryContext!;
        Assert.Equal(("ggml-base", "de", RecordingState.Idle, ArmedAffordance.Retry),
            (rearmed.UserModelPick, rearmed.UserLanguagePick, _vm.RecordingState, _vm.ArmedAffordance));
        Assert.Equal("Unknown speech model — pick one on Models", _messages[^1]);
    }

    [Fact]
    public async Task SilentTakeStopsAtTheNoSpeechGateAndRetrySendsItAnyway()
    {
        InstallBaseModel();
        Arm(Wav(silent: true));
        _selection = new("ggml-base", "en");
        await _vm.RetryTranscriptionAsync();
        // The silent take stops at the no-speech gate, and the context is re-armed with the gate
        // marked to be skipped.
        var rearmed = _redo.LastRetryContext!;
        Assert.Equal(("No speech detected", true, RecordingState.Idle, ArmedAffordance.Retry),
            (_messages[^1], rearmed.SkipNoSpeechGate, _vm.RecordingState, _vm.ArmedAffordance));

        // The armed retry skips the gate, so the take reaches the engine.
        await _vm.RetryTranscriptionAsync();
        Assert.Equal("Unknown speech model — pick one on Models", _messages[^1]);
    }

    [Fact]
    public async Task RetryIsRefusedOnceTheTryoutHasEnded()
    {
        InstallBaseModel();
        var ctx = Arm(Wav());
        // Sets both values one day past the tryout's length, so the tryout has already ended.
        var ended = DateTime.UtcNow.AddDays(-FirstRunTattoo.TryoutDays - 1);
        _tryout.Write(new(ended, ended));
        await _vm.RetryTranscriptionAsync();
        Assert.Equal(new[] { "Tryout over — activate a license to record" }, _messages);
        Assert.Empty(_pickers);
        Assert.Same(ctx, _redo.LastRetryContext);
    }
}
