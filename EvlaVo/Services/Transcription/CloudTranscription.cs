/*
 * Uploads a recorded audio file to a cloud transcription endpoint as a multipart form and returns
 * the trimmed "text" from the JSON reply. TranscriptionServiceRegistry turns a model name into a
 * service. A local model gets a wrapper that prepares its engine on every call. A cloud model
 * needs the key stored for the enhancement provider of the same name, plus a base URL that a
 * per-provider setting can override. A missing key or an error status surfaces as an
 * HttpRequestException that carries the HTTP status code.
 */
using System.Net;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text.Json;
using EvlaVo.Models;
using EvlaVo.Models.Enums;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.System;

namespace EvlaVo.Services.Transcription;

// Cloud providers speaking the OpenAI-style /audio/transcriptions API.
internal sealed class CloudTranscriptionService(string model, string apiKey, Uri baseUrl, IHttpClientFactory httpFactory) : ITranscriptionService
{
    public async Task<string> TranscribeAsync(string audioFilePath, string language, TranscriptionHints hints, CancellationToken ct)
    {
        using var client = httpFactory.CreateClient(nameof(CloudTranscriptionService));
        // Each request gets five minutes; HttpClient ends a longer upload or decode with a
        // TaskCanceledException.
        client.Timeout = TimeSpan.FromMinutes(5);
        var prompt = hints.EffectivePrompt;
        // GetService always ends baseUrl with a slash, so the relative path is appended to it:
        // ".../openai/v1/" becomes ".../openai/v1/audio/transcriptions" instead of losing its last
        // segment.
        return await PostAsync(client, new Uri(baseUrl, "audio/transcriptions"), audioFilePath, apiKey, model, language, prompt, ct).ConfigureAwait(false);
    }

    internal static async Task<string> PostAsync(HttpClient client, Uri url, string audioFilePath, string? apiKey, string model, string language, string? prompt, CancellationToken ct)
    {
        await using var audio = File.OpenRead(audioFilePath);
        var file = new StreamContent(audio);
        file.Headers.ContentType = new MediaTypeHeaderValue("audio/wav");
        using var form = new MultipartFormDataContent { { file, "file", Path.GetFileName(audioFilePath) }, { new StringContent(model), "model" } };
        // An empty language or "auto" sends no language field, which leaves language detection to
        // the service.
        if (language is not ("" or "auto")) form.Add(new StringContent(language), "language");
        // A blank or null prompt is left out of the form altogether.
        if (!string.IsNullOrWhiteSpace(prompt)) form.Add(new StringContent(prompt), "prompt");
        using var request = new HttpRequestMessage(HttpMethod.Post, url) { Content = form };
        // With a null key, the request goes out without an Authorization header.
        if (apiKey is not null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        using var response = await client.SendAsync(request, ct).ConfigureAwait(false);
        var body = await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false);
        if (!response.IsSuccessStatusCode)
            throw new HttpRequestException($"Transcription failed ({(int)response.StatusCode}): {body[..Math.Min(body.Length, 300)]}", null, response.StatusCode);
        using var json = JsonDocument.Parse(body);
        // A success body without a "text" property throws KeyNotFoundException; a null text value
        // becomes an empty string.
        return json.RootElement.GetProperty("text").GetString()?.Trim() ?? "";
    }
}

internal sealed class TranscriptionServiceRegistry(LocalModelPreparer local, ApiKeyManager keys, SettingsService settings, IHttpClientFactory httpFactory)
{
    private static string DefaultBaseUrl(ModelProvider provider) =>
        provider == ModelProvider.Groq ? "https://api.groq.com/openai/v1/" : "https://api.openai.com/v1/";

    // Transcription shares the enhancement key of the same provider; providers without one there have no key.
    private string? KeyFor(ModelProvider provider) =>
        Enum.TryParse<AIProvider>(provider.ToString(), out var p) ? keys.GetKey(p) : null;

    /// <summary>
    /// Local models need no key, so they always count as having one.
    /// </summary>
    public bool HasKeyFor(ModelProvider provider) => provider == ModelProvider.Local || !string.IsNullOrWhiteSpace(KeyFor(provider));

    public ITranscriptionService GetService(string modelName)
    {
        // An unknown model name throws before any service is built.
        var model = PredefinedModels.Find(modelName) ?? throw new UnknownTranscriptionModelException(modelName);
        if (model.IsLocal) return new PreparedLocal(local, model);
        var key = KeyFor(model.Provider);
        if (string.IsNullOrWhiteSpace(key))
            throw new HttpRequestException($"No {model.Provider} API key", null, HttpStatusCode.Unauthorized);
        // A setting such as transcriptionBaseUrl.Groq overrides that provider's default URL.
        var baseUrl = settings.GetString($"transcriptionBaseUrl.{model.Provider}", DefaultBaseUrl(model.Provider));
        // All trailing slashes are trimmed and exactly one is added back, which keeps the relative
        // path in PostAsync appending correctly.
        return new CloudTranscriptionService(model.Name, key, new Uri(baseUrl.TrimEnd('/') + "/"), httpFactory);
    }

    // Loads the local model on first use, so a caller that skipped the recording preflight (file transcription) still works.
    private sealed class PreparedLocal(LocalModelPreparer local, TranscriptionModelInfo model) : ITranscriptionService
    {
        public async Task<string> TranscribeAsync(string audioFilePath, string language, TranscriptionHints hints, CancellationToken ct)
        {
            // A Loaded outcome can only come from a runtime that TryResolve found, so the second
            // lookup finds the same runtime; UnknownModel falls to the last arm.
            var prepared = await local.PrepareWithReportAsync(model.Name, language, ct).ConfigureAwait(false);
            return prepared.Outcome switch
            {
                PrepareOutcome.Loaded => await local.TryResolve(model.Name)!.Service.TranscribeAsync(audioFilePath, language, hints, ct).ConfigureAwait(false),
                PrepareOutcome.NotDownloaded => throw new InvalidOperationException($"{model.DisplayName} isn't downloaded — pick another on the Models page"),
                PrepareOutcome.Unavailable => throw new LocalEngineUnavailableException(prepared.Report),
                _ => throw new UnknownTranscriptionModelException(model.Name),
            };
        }
    }
}
