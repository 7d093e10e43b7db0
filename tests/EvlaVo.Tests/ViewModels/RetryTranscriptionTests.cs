using EvlaVo.Models.Enums;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.Audio;
using EvlaVo.Services.System;
using EvlaVo.Services.Transcription;
using EvlaVo.ViewModels;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.ViewModels;

[Collection("App.Services")]
public class RetryTranscriptionTests
{
    private sealed class PlainHttp : IHttpClientFactory
    {
        public HttpClient CreateClient(string name) => new();
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("evlavo-retry-").FullName;
    private readonly MainViewModel _vm;
    private readonly RedoCoordinator _redo;
    private readonly List<string> _messages = [];
    private readonly List<MainViewModel.TranscriptionRetryPickerRequest> _pickers = [];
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
            .AddSingleton(sp => new ModelDownloadManager(sp.GetRequiredService<IHttpClientFactory>(), models))
            .AddSingleton<MainViewModel>()
            .BuildServiceProvider();
        _vm = services.GetRequiredService<MainViewModel>();
        _redo = services.GetRequiredService<RedoCoordinator>();
        _vm.MiniRecorderMessage += (text, _, _) => _messages.Add(text);
        _vm.ShowTranscriptionRetryPickerRequested += (request, _) =>
        {
            _pickers.Add(request);
            return Task.FromResult(_selection);
        };
    }

    private MainViewModel.TranscriptionRetryContext Arm(string wav)
    {
        var ctx = new MainViewModel.TranscriptionRetryContext(wav, "ggml-small-q8_0", "en", "", null, 0, false);
        _redo.LastRetryContext = ctx;
        return ctx;
    }

    private string Wav()
    {
        var path = Path.Combine(_dir, "take.wav");
        File.WriteAllBytes(path, new byte[44]);
        return path;
    }

    private void InstallBaseModel() => File.WriteAllBytes(Path.Combine(_dir, "models", "ggml-base.bin"), "lmgg\0\0\0\0"u8.ToArray());

    [Fact]
    public async Task GatesRefuseBeforeThePickerOpens()
    {
        await _vm.RetryTranscriptionAsync();
        Assert.Empty(_messages);

        var ctx = Arm(Wav());
        _vm.RecordingState = RecordingState.Transcribing;
        await _vm.RetryTranscriptionAsync();
        Assert.Same(ctx, _redo.LastRetryContext);

        _vm.RecordingState = RecordingState.Idle;
        await _vm.RetryTranscriptionAsync();
        Assert.Equal(new[] { "No transcription model available" }, _messages);
        Assert.Same(ctx, _redo.LastRetryContext);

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
        await _vm.RetryTranscriptionAsync();
        Assert.Equal(2, _pickers.Count);
        var request = _pickers[0];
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
        var rearmed = _redo.LastRetryContext!;
        Assert.Equal(("ggml-base", "de", RecordingState.Idle, ArmedAffordance.Retry),
            (rearmed.UserModelPick, rearmed.UserLanguagePick, _vm.RecordingState, _vm.ArmedAffordance));
        Assert.Equal("Unknown speech model — pick one on Models", _messages[^1]);
    }
}
