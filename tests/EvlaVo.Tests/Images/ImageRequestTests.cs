/*
 * Builds a full MainViewModel from a service collection with SQLite history, a fake speech engine,
 * real AI enhancement and a tryout licence, then checks two image flows. A new image generation
 * opens the model picker, and a provider's 400 refusal message reaches the mini-recorder message;
 * a spoken take with the image prompt active goes to the image options picker instead of the text
 * path.
 */
using EvlaVo.Helpers;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.AIEnhancement.Providers;
using EvlaVo.Services.Audio;
using EvlaVo.Services.Data;
using EvlaVo.Services.Licensing;
using EvlaVo.Services.Prompts;
using EvlaVo.Services.System;
using EvlaVo.Services.TextProcessing;
using EvlaVo.Services.Transcription;
using EvlaVo.Tests.AIEnhancement;
using EvlaVo.Tests.Licensing;
using EvlaVo.ViewModels;
using Microsoft.EntityFrameworkCore;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.Images;

[Collection("App.Services")]
public class ImageRequestTests
{
    // The speech engine of these takes: it hears the spoken image prompt.
    private sealed class Engine : ILocalTranscriptionRuntime, ITranscriptionService
    {
        /// <summary>
        /// Serves every model name, always loads, and always transcribes to the same prompt, so the
        /// take's audio only matters to checks made before the engine.
        /// </summary>
        public ITranscriptionService Service => this;
        public bool Serves(string modelName) => true;
        public Task<RuntimePrepareResult> PrepareAsync(string modelName, string language, CancellationToken ct) =>
            Task.FromResult(new RuntimePrepareResult(PrepareOutcome.Loaded));
        public Task<string> TranscribeAsync(string audioFilePath, string language, TranscriptionHints hints, CancellationToken ct) =>
            Task.FromResult("a red kite over the sea");
    }

    private readonly string _dir = Directory.CreateTempSubdirectory("evlavo-image-").FullName;
    private readonly SettingsService _settings;
    private readonly MainViewModel _vm;

    public ImageRequestTests()
    {
        _settings = new SettingsService(Path.Combine(_dir, "settings.json"));
        var services = new ServiceCollection().AddHttpClient()
            .AddDbContextFactory<EvlaVoDbContext>(o => o.UseSqlite($"Data Source={Path.Combine(_dir, "t.db")}"), ServiceLifetime.Singleton)
            .AddSingleton(_settings)
            .AddSingleton(sp => new ReferencePersistence(sp.GetRequiredService<IDbContextFactory<EvlaVoDbContext>>(), _dir, () => "k"))
            .AddSingleton<UsageDays>().AddSingleton<TranscriptionHistoryWriter>().AddSingleton<CustomVocabularyService>()
            .AddSingleton<WordReplacementService>().AddSingleton<TranscriptionOutputFilter>().AddSingleton<FillerWordManager>()
            .AddSingleton<TranscriptionTextFormatter>().AddSingleton<TextPipelineRunner>()
            .AddSingleton<RedoCoordinator>().AddSingleton<RetainedWavLedger>().AddSingleton<VoiceActivityDetectionService>()
            .AddSingleton(sp => new LastRecordingSlot(sp.GetRequiredService<RetainedWavLedger>(), (_, _) => { }))
            .AddSingleton<ApiKeyManager>().AddSingleton(new LocalModelPreparer([new Engine()])).AddSingleton<TranscriptionServiceRegistry>()
            .AddSingleton<ImageGenerationJobService>()
            .AddSingleton(sp =>
            {
                var http = sp.GetRequiredService<IHttpClientFactory>();
                return new AIEnhancementService(_settings, sp.GetRequiredService<ApiKeyManager>(), http,
                    AIProviderRegistry.CreateDefault(new OnThisPcEngine(new LocalModelStore(http, _dir, () => false), http)));
            })
            // A tryout begun today: the licence gate stays in force and lets the tryout through.
            .AddSingleton(new LicenseService(() => new HttpClient(), _settings, new LicenseServiceTests.Stamp(DateTime.UtcNow)))
            .AddSingleton<MainViewModel>()
            .BuildServiceProvider();
        Assert.True(EvlaVoDbContext.EnsureCreated(services.GetRequiredService<IDbContextFactory<EvlaVoDbContext>>()));
        _vm = services.GetRequiredService<MainViewModel>();
    }

    [Fact]
    public async Task NewImageOpensAsAGenerationAndTheProvidersRefusalReachesThePill()
    {
        // Shaped like an OpenAI error body; the test expects its message field to be what reaches
        // the pill.
        const string body = "{\"error\":{\"message\":\"Your request was rejected by the safety system\",\"type\":\"image_generation_user_error\"}}";
        using var server = new RawHttpServer((_, s) => RawHttpServer.Write(s,
            $"HTTP/1.1 400 Bad Request\r\nContent-Type: application/json\r\nContent-Length: {body.Length}\r\nConnection: close\r\n\r\n{body}"));
        // The base URL ends in v1/, so the generation request goes to /v1/images/generations on
        // the local server.
        _settings.SetString(AppDefaults.BaseUrlKey(AIProvider.OpenAI), server.Url + "v1/");
        var pill = new TaskCompletionSource<string>();
        // TrySetResult keeps only the first message shown.
        _vm.MiniRecorderMessage += (text, _, _) => pill.TrySetResult(text);
        MainViewModel.RedoContext? opened = null;
        // The handler records the context and returns at once, so no picker is shown.
        _vm.ShowModelPickerRequested += (_, ctx, _) => { opened = ctx; return Task.CompletedTask; };

        _vm.RequestNewImageGeneration();
        // The picker titles itself "Generate Image" from this flag.
        Assert.True(opened!.IsNewGeneration);
        // The with-copy supplies the prompt text the picker would otherwise collect.
        await _vm.ConfirmModelPickerAsync("gpt-image-1", AIProvider.OpenAI, opened with { RawText = "a red kite over the sea" });

        Assert.Equal("Your request was rejected by the safety system", await pill.Task.WaitAsync(TimeSpan.FromSeconds(20)));
        // Exactly one request reached the server.
        Assert.StartsWith("POST /v1/images/generations", Assert.Single(server.Requests));
    }

    [Fact]
    public async Task WithTheImagePromptActiveASpokenTakeGoesToTheImageOptionsPicker()
    {
        // Enhancement on with the image prompt active sends a take down the image path.
        _settings.SetBool("aiEnhancementEnabled", true);
        _settings.SetString("activePromptId", PromptStore.ImagePrompt.Id);
        // A take with real speech in it, so no silence gate stops it before the engine.
        var wav = Path.Combine(_dir, "take.wav");
        File.Copy(GpuSelfTestClip.DefaultWavPath, wav);
        MainViewModel.RedoContext? asked = null;
        _vm.ShowImageOptionsPickerRequested += (ctx, _) =>
        {
            asked = ctx;
            // Returns no selection, as if the picker were closed.
            return Task.FromResult<MainViewModel.EnhancementDialogSelection?>(null);
        };

        // The model name is served by Engine because Serves accepts any name.
        await _vm.StopAndTranscribeAsync(new MainViewModel.TranscriptionRetryContext(wav, "ggml-small-q8_0", "en", "", null, 0, false));

        // The engine returns lowercase text and the picker receives it with a capital A, under the
        // Generate Image prompt with WasImageGeneration set.
        Assert.Equal(("A red kite over the sea", "Generate Image", true), (asked!.RawText, asked.Prompt!.Title, asked.WasImageGeneration));
        // The text path would have pasted and shown the transcript.
        Assert.Equal("", _vm.LastTranscription);
    }
}
