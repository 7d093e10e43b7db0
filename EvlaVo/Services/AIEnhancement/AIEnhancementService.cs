using System.Collections.Concurrent;
using System.Net;
using System.Net.Http;
using EvlaVo.Models;
using EvlaVo.Services.AIEnhancement.Providers;
using EvlaVo.Services.Prompts;
using Serilog;
using EvlaVo.Services.System;

namespace EvlaVo.Services.AIEnhancement;

/// <summary>
/// The AI step: which provider and model run, the prompts they run with, the providers' model lists,
/// and the call that turns a transcript into its cleaned-up text.
/// </summary>
internal sealed class AIEnhancementService(SettingsService settings, ApiKeyManager keys, IHttpClientFactory httpFactory, AIProviderRegistry registry)
{
    private static readonly TimeSpan ModelListFresh = TimeSpan.FromMinutes(10);
    private static ILogger Logger => Log.ForContext<AIEnhancementService>();
    private readonly ConcurrentDictionary<(ModelCatalogQuery, AIProvider, string), (DateTime At, IReadOnlyList<string> Models)> _modelLists = new();

    internal AIProvider SelectedProvider
    {
        get => ReadProvider("aiProvider", AIProvider.OpenAI);
        set => Save("aiProvider", value.ToString());
    }

    internal AIProvider SelectedImageProvider => ReadProvider("imageProvider", AIProvider.OpenAI);

    internal string SelectedModel
    {
        get => PersistedModelFor(SelectedProvider, false) ?? "";
        set => Save(AppDefaults.AiModelKey(SelectedProvider), value);
    }

    private AIProvider ReadProvider(string key, AIProvider fallback) =>
        Enum.TryParse<AIProvider>(settings.GetString(key, ""), out var p) ? p : fallback;

    private void Save(string key, string value)
    {
        settings.SetString(key, value);
        settings.Flush();
    }

    internal string? PersistedModelFor(AIProvider provider, bool isImageGeneration) =>
        settings.GetString(isImageGeneration ? AppDefaults.ImageModelKey(provider) : AppDefaults.AiModelKey(provider), "") is { Length: > 0 } m ? m : null;

    internal void RememberModelFor(AIProvider provider, string model, bool isImageGeneration) =>
        Save(isImageGeneration ? AppDefaults.ImageModelKey(provider) : AppDefaults.AiModelKey(provider), model);

    internal IReadOnlyList<CustomPrompt> GetPrompts() => PromptStore.Load(settings);

    internal CustomPrompt? GetActivePrompt()
    {
        var prompts = GetPrompts();
        var id = settings.GetString("activePromptId", "");
        return prompts.FirstOrDefault(p => p.Id == id) ?? prompts.FirstOrDefault(p => !p.IsImageGeneration);
    }

    internal AIProvider ProviderFor(CustomPrompt? prompt) =>
        Enum.TryParse<AIProvider>(prompt?.ProviderOverride, out var p) ? p
        : prompt?.IsImageGeneration == true ? SelectedImageProvider : SelectedProvider;

    internal AIProvider ActiveTextProvider()
    {
        var prompt = GetActivePrompt();
        return prompt is { IsImageGeneration: false } ? ProviderFor(prompt) : SelectedProvider;
    }

    internal string ActiveBuiltInModel()
    {
        var prompt = GetActivePrompt();
        return prompt is { IsImageGeneration: false, ModelOverride.Length: > 0 } && ProviderFor(prompt) == AIProvider.OnThisPc
            ? prompt.ModelOverride
            : PersistedModelFor(AIProvider.OnThisPc, false) ?? "";
    }

    internal string? ResolveModelForPrompt(CustomPrompt? prompt) =>
        prompt?.ModelOverride is { Length: > 0 } m ? m
        : prompt?.IsImageGeneration == true ? ResolveEffectiveImageModel(prompt, ProviderFor(prompt))
        : PersistedModelFor(ProviderFor(prompt), false);

    internal string ResolveEffectiveImageModel(CustomPrompt? prompt, AIProvider provider) =>
        prompt?.ModelOverride is { Length: > 0 } m && ProviderFor(prompt) == provider ? m
        : PersistedModelFor(provider, true) ?? ImageOptions.DefaultModelFor(provider) ?? "";

    internal ImageModelCapabilities ImageCapabilitiesFor(AIProvider provider, string model) => ImageModelCapabilities.For(provider, model);

    // The built-in model stays loaded only while AI clean-up will run on it.
    internal void SyncOnThisPcResidency()
    {
        var resident = settings.GetBool("aiEnhancementEnabled", false) && ActiveTextProvider() == AIProvider.OnThisPc
            && GetActivePrompt()?.IsImageGeneration != true;
        registry.OnThisPc.KeepResident(resident && ActiveBuiltInModel() is { Length: > 0 } m ? m : null);
    }

    internal ProviderEndpoint EndpointFor(AIProvider provider) => new(provider,
        new Uri(settings.GetString(AppDefaults.BaseUrlKey(provider), AppDefaults.DefaultBaseUrl(provider))),
        keys.GetKey(provider),
        Enum.TryParse<LocalServerApi>(settings.GetString("localServerApi", ""), out var api) ? api : LocalServerApi.OpenAICompatible);

    internal IReadOnlyList<string>? TryGetCachedModels(ModelCatalogQuery query, bool allowStale, AIProvider? overrideProvider = null)
    {
        var provider = overrideProvider ?? SelectedProvider;
        return _modelLists.TryGetValue(CacheKey(query, provider), out var entry) && (allowStale || DateTime.UtcNow - entry.At < ModelListFresh)
            ? entry.Models : null;
    }

    private (ModelCatalogQuery, AIProvider, string) CacheKey(ModelCatalogQuery query, AIProvider provider) =>
        (query, provider, settings.GetString(AppDefaults.BaseUrlKey(provider), ""));

    internal Task RefreshModelListInBackgroundAsync(ModelCatalogQuery query, bool throwOnError, AIProvider? overrideProvider = null) =>
        Task.Run(() => FetchAvailableModelsAsync(query, throwOnError, overrideProvider));

    internal async Task<IReadOnlyList<string>> FetchAvailableModelsAsync(ModelCatalogQuery query, bool throwOnError = false,
        AIProvider? overrideProvider = null, CancellationToken ct = default)
    {
        var provider = overrideProvider ?? SelectedProvider;
        try
        {
            using var http = httpFactory.CreateClient("ai");
            var models = await registry.ListModelsAsync(http, EndpointFor(provider), query, ct).ConfigureAwait(false);
            _modelLists[CacheKey(query, provider)] = (DateTime.UtcNow, models);
            return models;
        }
        catch (Exception ex) when (!throwOnError && ex is not OperationCanceledException)
        {
            Logger.Warning("Model list for {Provider} unavailable ({ErrorType})", provider, ex.GetType().Name);
            return TryGetCachedModels(query, true, provider) ?? [];
        }
    }

    /// <summary>
    /// Runs the prompt over the text with the given (else the prompt's, else the selected) provider
    /// and model, and returns the cleaned text.
    /// </summary>
    internal async Task<string> EnhanceAsync(string text, CustomPrompt? prompt = null, AIProvider? provider = null, string? model = null,
        IReadOnlyList<string>? vocabulary = null, CancellationToken ct = default)
    {
        prompt ??= GetActivePrompt() ?? PromptStore.DefaultPrompt;
        var chosen = provider ?? ProviderFor(prompt);
        model = model is { Length: > 0 } ? model
            : prompt.ModelOverride is { Length: > 0 } m && ProviderFor(prompt) == chosen ? m
            : PersistedModelFor(chosen, false);
        if (string.IsNullOrWhiteSpace(model))
            throw new ProviderApiException(null, "Pick an AI model in AI Enhancement");
        var endpoint = EndpointFor(chosen);
        if (AppDefaults.NeedsKey(chosen) && string.IsNullOrEmpty(endpoint.ApiKey))
            throw new ProviderApiException(HttpStatusCode.Unauthorized, null);
        var system = vocabulary is { Count: > 0 }
            ? $"{prompt.PromptText}\n\nSpell these names and terms exactly like this: {string.Join(", ", vocabulary)}"
            : prompt.PromptText;
        using var http = httpFactory.CreateClient("ai");
        var reply = (await registry.CompleteAsync(http, endpoint, model, system, text, ct).ConfigureAwait(false)).Trim();
        Logger.Information("Enhanced with {Provider}/{Model}: {InChars} -> {OutChars} chars", chosen, model, text.Length, reply.Length);
        return reply.Length > 0 ? reply : throw new InvalidOperationException("AI enhancement unusable");
    }
}
