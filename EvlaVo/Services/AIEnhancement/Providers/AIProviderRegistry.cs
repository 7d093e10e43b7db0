/*
 * Routes model listing and chat completion to one of three paths. The built-in engine answers
 * in-process from its installed catalog entries. An Ollama server is reached on its native
 * endpoints, and every other provider on OpenAI-style endpoints: local servers under v1/ and cloud
 * providers directly under their base URL. Listing sorts model ids into chat or image by name
 * markers. Completion sends a system and a user message, reads the reply through LocalReplyStream
 * with timing windows chosen by whether the server is local, and drops a leading reasoning block.
 */
using System.Net.Http;
using System.Text.Json;
using EvlaVo.Services.AIEnhancement.Clients;
using EvlaVo.Services.AIEnhancement.LocalEngine;

namespace EvlaVo.Services.AIEnhancement.Providers;

internal sealed record ProviderEndpoint(AIProvider Provider, Uri BaseUrl, string? ApiKey, LocalServerApi Api = LocalServerApi.OpenAICompatible);

/// <summary>
/// Sends a chat to the provider that serves it: the built-in engine, or any OpenAI-style chat API
/// (every cloud provider here offers one, and so do Ollama and other local servers).
/// </summary>
internal sealed class AIProviderRegistry
{
    /// <summary>
    /// Matched case-insensitively anywhere in a model id, so any id holding one of these counts as
    /// an image model.
    /// </summary>
    private static readonly string[] ImageMarkers = ["image", "dall-e", "imagen", "flux", "stable-diffusion", "sdxl"];
    /// <summary>
    /// Any id holding one of these is left out of the chat list. For example
    /// "text-embedding-3-small" holds "embed", and it is also absent from the image list because it
    /// has no image marker.
    /// </summary>
    private static readonly string[] NotChatMarkers = ["embed", "whisper", "tts", "moderation", "transcribe", "audio", "rerank", "guard",
        "realtime", "codex", "computer-use", "deep-research", "sora"];
    // A local server streams; its first text may wait on a model load, so the first window is wide.
    private static readonly LocalReplyWindows LocalWindows = new(TimeSpan.FromSeconds(120), TimeSpan.FromSeconds(30), MsPerPromptChar: 5);
    /// <summary>
    /// Cloud requests are sent with stream false and get no reply windows.
    /// </summary>
    private static readonly LocalReplyWindows CloudWindows = new(null, null, Enforce: false);
    private readonly OnThisPcEngine _onThisPc;

    private AIProviderRegistry(OnThisPcEngine onThisPc) => _onThisPc = onThisPc;

    internal static AIProviderRegistry CreateDefault(OnThisPcEngine onThisPc) => new(onThisPc);

    internal OnThisPcEngine OnThisPc => _onThisPc;

    /// <summary>
    /// An image query keeps only ids with an image marker. A chat query keeps ids that have neither
    /// an image marker nor a non-chat marker.
    /// </summary>
    internal static bool Matches(string model, ModelCatalogQuery query)
    {
        var image = ImageMarkers.Any(m => model.Contains(m, StringComparison.OrdinalIgnoreCase));
        return query == ModelCatalogQuery.Image ? image
            : !image && !NotChatMarkers.Any(m => model.Contains(m, StringComparison.OrdinalIgnoreCase));
    }

    internal async Task<IReadOnlyList<string>> ListModelsAsync(HttpClient http, ProviderEndpoint endpoint, ModelCatalogQuery query, CancellationToken ct)
    {
        // The built-in engine has no image models; its chat list is the catalog ids installed in
        // its store, in catalog order, with no request sent.
        if (endpoint.Provider == AIProvider.OnThisPc)
            return query == ModelCatalogQuery.Image ? []
                : LocalModelCatalog.Models.Where(m => _onThisPc.Store.IsInstalled(m.Id)).Select(m => m.Id).ToList();
        var ollama = endpoint.Provider == AIProvider.LocalServer && endpoint.Api == LocalServerApi.Ollama;
        // Ollama lists its models at api/tags, other local servers at v1/models, and cloud
        // providers at models below their base URL.
        using var request = Request(HttpMethod.Get, endpoint, ollama ? "api/tags" : endpoint.Provider == AIProvider.LocalServer ? "v1/models" : "models");
        using var response = await http.SendAsync(request, ct).ConfigureAwait(false);
        await OnThisPcEngine.EnsureSuccessAsync(response, ct).ConfigureAwait(false);
        using var doc = JsonDocument.Parse(await response.Content.ReadAsStringAsync(ct).ConfigureAwait(false));
        // OpenAI-style replies hold the array under "data", otherwise it is read from "models". A
        // reply with neither makes GetProperty throw KeyNotFoundException.
        var list = doc.RootElement.TryGetProperty("data", out var data) ? data : doc.RootElement.GetProperty("models");
        // Each entry's "id" is used, or its "name" when there is none. A leading "models/" (7
        // characters) is cut, so "models/gemini-pro" becomes "gemini-pro". Empty ids are dropped
        // and the rest are sorted case-insensitively.
        return list.EnumerateArray()
            .Select(m => (m.TryGetProperty("id", out var id) ? id : m.GetProperty("name")).GetString() ?? "")
            .Select(id => id.StartsWith("models/", StringComparison.Ordinal) ? id[7..] : id)
            .Where(id => id.Length > 0 && Matches(id, query))
            .Order(StringComparer.OrdinalIgnoreCase)
            .ToList();
    }

    internal async Task<string> CompleteAsync(HttpClient http, ProviderEndpoint endpoint, string model, string system, string text, CancellationToken ct)
    {
        if (endpoint.Provider == AIProvider.OnThisPc)
            return await _onThisPc.CompleteAsync(model, system, text, ct).ConfigureAwait(false);
        // A local server is any provider marked LocalServer; only one whose Api is Ollama uses the
        // native chat path and NDJSON framing.
        var local = endpoint.Provider == AIProvider.LocalServer;
        var ollama = local && endpoint.Api == LocalServerApi.Ollama;
        using var request = Request(HttpMethod.Post, endpoint, ollama ? "api/chat" : local ? "v1/chat/completions" : "chat/completions");
        // Only local servers are asked to stream their reply.
        request.Content = OnThisPcEngine.JsonContent(new
        {
            model,
            stream = local,
            messages = new[] { new { role = "system", content = system }, new { role = "user", content = text } },
        });
        // Ollama streams newline-delimited JSON and everything else is read as server-sent events.
        // The prompt length passed on is system plus user text in characters. Failures are turned
        // into exceptions through OnThisPcEngine.Unusable, or into an InvalidOperationException
        // carrying LocalReplyStream.StreamErrorReason.
        var result = await LocalReplyStream.SendAsync(http, request, ollama ? LocalStreamFraming.Ndjson : LocalStreamFraming.Sse,
            local ? LocalWindows : CloudWindows, system.Length + text.Length, new LocalReplyProgress(), OnThisPcEngine.EnsureSuccessAsync,
            (reason, _) => OnThisPcEngine.Unusable(reason), _ => new InvalidOperationException(LocalReplyStream.StreamErrorReason), ct)
            .ConfigureAwait(false);
        // The streamed text goes through the engine's reply extraction before any leading think
        // block is removed.
        return StripThinking(OnThisPcEngine.ReplyText(result.Streamed));
    }

    // Some reasoning models put their reasoning before the answer in the same text; only the answer is pasted.
    private static string StripThinking(string reply) =>
        reply.TrimStart().StartsWith("<think>", StringComparison.Ordinal) && reply.IndexOf("</think>", StringComparison.Ordinal) is >= 0 and var end
            ? reply[(end + "</think>".Length)..].TrimStart()
            : reply;

    /// <summary>
    /// The path is resolved against BaseUrl as a relative URI, so a base without a trailing slash
    /// has its last segment replaced. For example, "…/v1" plus "models" gives "…/models".
    /// </summary>
    private static HttpRequestMessage Request(HttpMethod method, ProviderEndpoint endpoint, string path)
    {
        var request = new HttpRequestMessage(method, new Uri(endpoint.BaseUrl, path));
        // With no key, no auth headers are added, as a keyless local server needs.
        if (string.IsNullOrEmpty(endpoint.ApiKey)) return request;
        request.Headers.Authorization = new("Bearer", endpoint.ApiKey);
        // This provider gets its key twice, as a Bearer token and as x-api-key, plus a fixed API
        // version header.
        if (endpoint.Provider == AIProvider.Anthropic)
        {
            request.Headers.Add("x-api-key", endpoint.ApiKey);
            request.Headers.Add("anthropic-version", "2023-06-01");
        }
        return request;
    }
}
