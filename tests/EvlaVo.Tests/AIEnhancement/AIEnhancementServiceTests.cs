/*
 * Runs a whole cleanup against a local fake server. Settings select the LocalServer provider,
 * point its base URL at the server and name a model, and the app's real HTTP client registrations
 * and provider registry are built around them. The server streams a reply in two chunks followed
 * by a done marker. The test checks that the chunks are joined into one answer and that exactly
 * one chat-completions POST carried the model, the dictated text and the cleanup prompt.
 */
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.AIEnhancement.Providers;
using EvlaVo.Services.Http;
using EvlaVo.Services.System;
using Microsoft.Extensions.DependencyInjection;
using Xunit;

namespace EvlaVo.Tests.AIEnhancement;

public class AIEnhancementServiceTests
{
    [Fact]
    public async Task TheActivePromptRunsThroughTheSelectedServerAndItsAnswerComesBack()
    {
        // Each data line carries one delta: "The meeting moved " plus "to Friday." gives the
        // asserted answer, and finish_reason stop and [DONE] end the stream.
        using var server = new RawHttpServer(async (_, s) => await RawHttpServer.Write(s, RawHttpServer.Head("text/event-stream")
            + "data: {\"choices\":[{\"delta\":{\"content\":\"The meeting moved \"}}]}\n\n"
            + "data: {\"choices\":[{\"delta\":{\"content\":\"to Friday.\"},\"finish_reason\":\"stop\"}]}\n\ndata: [DONE]\n\n"));
        var dir = Directory.CreateTempSubdirectory().FullName;
        var settings = new SettingsService(Path.Combine(dir, "settings.json"));
        settings.SetString("aiProvider", nameof(AIProvider.LocalServer));
        settings.SetString(AppDefaults.BaseUrlKey(AIProvider.LocalServer), server.Url.ToString());
        settings.SetString(AppDefaults.AiModelKey(AIProvider.LocalServer), "llama3.2");
        var services = new ServiceCollection().AddSingleton(settings);
        EvlaVoHttpClients.Register(services);
        var http = services.BuildServiceProvider().GetRequiredService<IHttpClientFactory>();
        // CreateDefault takes the on-this-PC engine, but settings select LocalServer, so the
        // request goes to the fake server.
        var engine = new OnThisPcEngine(new LocalModelStore(http, dir, () => false), http);
        var enhancement = new AIEnhancementService(settings, new ApiKeyManager(settings), http, AIProviderRegistry.CreateDefault(engine));

        var cleaned = await enhancement.EnhanceAsync("um so the meeting uh moved to friday", vocabulary: ["Friday"])
            .WaitAsync(TimeSpan.FromSeconds(20));

        Assert.Equal("The meeting moved to Friday.", cleaned);
        var request = Assert.Single(server.Requests);
        Assert.StartsWith("POST /v1/chat/completions", request);
        Assert.Contains("\"model\":\"llama3.2\"", request);
        Assert.Contains("um so the meeting uh moved to friday", request);
        Assert.Contains("You clean up dictated text", request);
    }
}
