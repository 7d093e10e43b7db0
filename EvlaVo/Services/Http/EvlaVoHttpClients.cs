using System.Net;
using System.Net.Http;
using Microsoft.Extensions.DependencyInjection;
using EvlaVo.Services.System;

namespace EvlaVo.Services.Http;

/// <summary>
/// The named HTTP clients: "ai" for the AI providers, "local" for the built-in engine on this PC,
/// "models" for model downloads and "licensing" for the licence server.
/// </summary>
internal static class EvlaVoHttpClients
{
    internal const string LicenseServerUrlKey = "licenseServerUrl";
    internal const string DefaultLicenseServerUrl = "http://127.0.0.1:47631/";

    internal static void Register(IServiceCollection services)
    {
        services.AddHttpClient("ai", c => c.Timeout = TimeSpan.FromMinutes(2))
            .AddHttpMessageHandler(() => new RetryingHandler());
        // Streamed local replies are bounded by their own reply windows, not by a whole-request timeout.
        services.AddHttpClient("local", c => c.Timeout = Timeout.InfiniteTimeSpan);
        services.AddHttpClient("models", c =>
        {
            c.BaseAddress = new Uri("https://huggingface.co/");
            c.Timeout = Timeout.InfiniteTimeSpan;
        }).AddHttpMessageHandler(() => new RetryingHandler());
        services.AddHttpClient("licensing", (sp, c) =>
        {
            c.BaseAddress = new Uri(sp.GetRequiredService<SettingsService>().GetString(LicenseServerUrlKey, DefaultLicenseServerUrl));
            c.Timeout = TimeSpan.FromSeconds(30);
        });
    }
}

/// <summary>
/// Retries a request that failed on a transient status or a dropped connection, twice, with a short
/// back-off; a Retry-After the server sends is honoured up to ten seconds.
/// </summary>
internal sealed class RetryingHandler : DelegatingHandler
{
    private const int Attempts = 3;

    internal static bool IsTransientStatus(HttpStatusCode status) =>
        status is HttpStatusCode.RequestTimeout or HttpStatusCode.TooManyRequests or HttpStatusCode.InternalServerError
            or HttpStatusCode.BadGateway or HttpStatusCode.ServiceUnavailable or HttpStatusCode.GatewayTimeout;

    protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken ct)
    {
        // A body is buffered so that it can be sent again.
        if (request.Content is not null) await request.Content.LoadIntoBufferAsync(ct).ConfigureAwait(false);
        for (var attempt = 1; ; attempt++)
        {
            TimeSpan wait;
            try
            {
                var response = await base.SendAsync(request, ct).ConfigureAwait(false);
                if (attempt == Attempts || !IsTransientStatus(response.StatusCode)) return response;
                wait = response.Headers.RetryAfter?.Delta is { } delta && delta < TimeSpan.FromSeconds(10)
                    ? delta : TimeSpan.FromMilliseconds(500 * attempt);
                response.Dispose();
            }
            catch (HttpRequestException) when (attempt < Attempts && !ct.IsCancellationRequested)
            {
                wait = TimeSpan.FromMilliseconds(500 * attempt);
            }
            Serilog.Log.Debug("Retrying {Host} (attempt {Attempt})", request.RequestUri?.Host, attempt + 1);
            await Task.Delay(wait, ct).ConfigureAwait(false);
        }
    }
}
