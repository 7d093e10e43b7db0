using System.Net;
using System.Net.Http;
using System.Text.Json;
using EvlaVo.Helpers;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.System;

namespace EvlaVo.Services.AIEnhancement;

internal static class AppDefaults
{
    internal static string AiModelKey(AIProvider provider) => $"aiModel.{provider}";

    internal static string ImageModelKey(AIProvider provider) => $"imageModel.{provider}";

    internal static string BaseUrlKey(AIProvider provider) => $"aiBaseUrl.{provider}";

    internal static string DefaultBaseUrl(AIProvider provider) => provider switch
    {
        AIProvider.Anthropic => "https://api.anthropic.com/v1/",
        AIProvider.Gemini => "https://generativelanguage.googleapis.com/v1beta/openai/",
        AIProvider.Groq => "https://api.groq.com/openai/v1/",
        AIProvider.Mistral => "https://api.mistral.ai/v1/",
        AIProvider.OpenRouter => "https://openrouter.ai/api/v1/",
        AIProvider.Cerebras => "https://api.cerebras.ai/v1/",
        AIProvider.LocalServer => "http://localhost:11434/",
        _ => "https://api.openai.com/v1/",
    };

    internal static bool NeedsKey(AIProvider provider) => provider is not (AIProvider.LocalServer or AIProvider.OnThisPc);
}

internal static class AIProviderDisplay
{
    internal static string Label(AIProvider provider) => provider switch
    {
        AIProvider.Gemini => "Google Gemini",
        AIProvider.LocalServer => "Local server",
        AIProvider.OnThisPc => "On this PC",
        _ => provider.ToString(),
    };

    internal static bool TryParse(string label, out AIProvider provider)
    {
        foreach (var p in Enum.GetValues<AIProvider>())
        {
            if (Label(p) == label || p.ToString() == label)
            {
                provider = p;
                return true;
            }
        }
        provider = default;
        return false;
    }
}

internal static class ProviderListLayout
{
    // The built-in engine leads, cloud providers follow by name, a local server comes last.
    internal static IEnumerable<AIProvider> Ordered(IEnumerable<AIProvider> providers) =>
        providers.OrderBy(p => p switch { AIProvider.OnThisPc => 0, AIProvider.LocalServer => 2, _ => 1 })
            .ThenBy(AIProviderDisplay.Label, StringComparer.OrdinalIgnoreCase);
}

/// <summary>
/// Built-in models are listed by their display names; every other provider's ids are their own labels.
/// </summary>
internal static class EngineModelLabel
{
    internal static string Label(AIProvider provider, string id) =>
        provider == AIProvider.OnThisPc ? LocalModelCatalog.Find(id)?.DisplayName ?? id : id;

    internal static List<string> Labels(AIProvider provider, IEnumerable<string> ids) => ids.Select(id => Label(provider, id)).ToList();

    internal static string Id(AIProvider? provider, string label) =>
        provider == AIProvider.OnThisPc ? LocalModelCatalog.Models.FirstOrDefault(m => m.DisplayName == label)?.Id ?? label : label;
}

internal static class ProviderModelMemoryPolicy
{
    internal static string? NextDialogModel(AIProvider selected, AIProvider? previousProvider, string? previousModel,
        string? persisted, string? imageDefault, IReadOnlyList<string> available)
    {
        var candidates = new[] { previousProvider == selected ? previousModel : null, persisted, imageDefault };
        return candidates.FirstOrDefault(m => !string.IsNullOrEmpty(m) && available.Contains(m));
    }

    // A pick the user made replaces the remembered model; an untouched preselection only fills an empty memory.
    internal static bool ShouldPersistOnConfirm(bool userAdjusted, string modelId, string? persisted) =>
        modelId != persisted && (userAdjusted || string.IsNullOrEmpty(persisted));
}

internal sealed class ProviderApiException(HttpStatusCode? statusCode, string? userMessage, bool isOutOfCredits = false)
    : HttpRequestException(userMessage ?? $"Provider error ({(int?)statusCode})", null, statusCode)
{
    internal string? UserMessage { get; } = userMessage;
    internal bool IsOutOfCredits { get; } = isOutOfCredits;

    internal static ProviderApiException FromResponse(HttpStatusCode status, string body)
    {
        var message = MessageFrom(body);
        var credits = status == HttpStatusCode.PaymentRequired
            || message?.Contains("credit", StringComparison.OrdinalIgnoreCase) == true
            || message?.Contains("quota", StringComparison.OrdinalIgnoreCase) == true;
        return new(status == HttpStatusCode.PaymentRequired ? HttpStatusCode.Unauthorized : status, message, credits);
    }

    // Reads {"error":{"message":..}}, {"error":".."} or {"message":..}; anything else gives null.
    internal static string? MessageFrom(string body)
    {
        try
        {
            using var doc = JsonDocument.Parse(body);
            var root = doc.RootElement;
            var e = root.ValueKind == JsonValueKind.Object && root.TryGetProperty("error", out var err) ? err : root;
            return e.ValueKind == JsonValueKind.String ? e.GetString()
                : e.ValueKind == JsonValueKind.Object && e.TryGetProperty("message", out var m) && m.ValueKind == JsonValueKind.String ? m.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    internal static string UserFacingMessage(Exception ex) => ex switch
    {
        ProviderApiException { UserMessage: { Length: > 0 } m } => m,
        ProviderApiException p => $"Provider error ({(int?)p.StatusCode})",
        InvalidApiKeyFormatException k => k.UserMessage,
        TaskCanceledException or TimeoutException => "The AI provider timed out",
        HttpRequestException => "Network error — check your connection",
        _ => "AI request failed",
    };
}

internal sealed class InvalidApiKeyFormatException(string userMessage) : ArgumentException(userMessage)
{
    internal string UserMessage { get; } = userMessage;
}

internal static class TextModelReadiness
{
    // isInstalled is given only for the built-in engine, whose models must be on disk and its engine offered.
    internal static TextReadiness Of(bool needsKey, string? apiKey, string model, bool isChatModel,
        bool engineOffered, Func<string, bool>? isInstalled) =>
        needsKey && string.IsNullOrWhiteSpace(apiKey) ? TextReadiness.NoKey
        : needsKey && apiKey!.Any(char.IsWhiteSpace) ? TextReadiness.BadKey
        : string.IsNullOrWhiteSpace(model) ? TextReadiness.NoModel
        : !isChatModel ? TextReadiness.NotChat
        : isInstalled is null ? TextReadiness.Ready
        : !engineOffered ? TextReadiness.EngineUnavailable
        : isInstalled(model) ? TextReadiness.Ready : TextReadiness.NotInstalled;
}

/// <summary>Where the prompt that runs next goes: whether AI runs at all, its provider and model.</summary>
internal readonly record struct PromptRoute(bool Runs, bool IsImage, AIProvider Provider, string Model);

internal static class PromptThatWillRun
{
    internal static PromptRoute Route(AIEnhancementService service, SettingsService settings, bool enabled)
    {
        var prompt = service.GetActivePrompt();
        var image = prompt?.IsImageGeneration == true;
        var provider = service.ProviderFor(prompt);
        var model = prompt?.ModelOverride is { Length: > 0 } m ? m
            : image ? service.ResolveEffectiveImageModel(prompt, provider)
            : settings.GetString(AppDefaults.AiModelKey(provider), "");
        return new(enabled && prompt is not null, image, provider, model);
    }
}
