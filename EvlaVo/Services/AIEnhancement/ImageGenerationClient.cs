using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using EvlaVo.Helpers;
using EvlaVo.Models;

namespace EvlaVo.Services.AIEnhancement;

internal sealed record GeneratedImage(byte[] Bytes, ImageBytesKind Kind);

/// <summary>
/// Calls an OpenAI-style images API: /images/generations, or /images/edits when reference images go along.
/// </summary>
internal sealed class ImageGenerationClient(HttpClient http)
{
    public async Task<GeneratedImage> GenerateAsync(Uri baseUrl, string? apiKey, ImageGenJobRequest job, CancellationToken ct)
    {
        var p = job.Prompt;
        // Options carried over from another model (a redo keeps the prompt's) go only where this model takes them.
        var caps = ImageModelCapabilities.For(job.Provider, job.Model);
        string? Offered(string? value, IReadOnlyList<string> allowed) => value is not null && allowed.Contains(value) ? value : null;
        var size = ImageOptions.SizeFor(Offered(p?.ImageAspect, caps.Aspects), Offered(p?.ImageSizeTier, caps.SizeTiers));
        var quality = Offered(p?.ImageQuality, caps.Qualities);
        var edit = job.References is { Count: > 0 };
        using var request = new HttpRequestMessage(HttpMethod.Post, new Uri(baseUrl, edit ? "images/edits" : "images/generations"));
        if (apiKey != null) request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", apiKey);
        if (edit)
        {
            var form = new MultipartFormDataContent { { new StringContent(job.Model), "model" }, { new StringContent(job.Text), "prompt" } };
            if (size != null) form.Add(new StringContent(size), "size");
            if (quality != null) form.Add(new StringContent(quality), "quality");
            foreach (var r in job.References!)
            {
                var part = new ByteArrayContent(await File.ReadAllBytesAsync(r.Path, ct));
                var ext = Path.GetExtension(r.Path).TrimStart('.').ToLowerInvariant();
                part.Headers.ContentType = new MediaTypeHeaderValue("image/" + (ext == "jpg" ? "jpeg" : ext));
                // dall-e-2 takes its one image under "image"; the gpt-image models take "image[]".
                form.Add(part, job.Model.Equals("dall-e-2", StringComparison.OrdinalIgnoreCase) ? "image" : "image[]", Path.GetFileName(r.Path));
            }
            request.Content = form;
        }
        else
        {
            var body = new Dictionary<string, object> { ["model"] = job.Model, ["prompt"] = job.Text, ["n"] = 1 };
            if (size != null) body["size"] = size;
            if (quality != null) body["quality"] = quality;
            request.Content = JsonContent.Create(body);
        }
        using var response = await http.SendAsync(request, ct);
        var json = await response.Content.ReadAsStringAsync(ct);
        using var doc = ParseOrNull(json);
        // The provider's own reason (a safety refusal, a bad key) reaches the pill as the text path's does.
        if (!response.IsSuccessStatusCode) throw ProviderApiException.FromResponse(response.StatusCode, json);
        var item = doc?.RootElement.GetProperty("data")[0] ?? throw new InvalidDataException("Image response is not JSON");
        var bytes = item.TryGetProperty("b64_json", out var b64) && b64.GetString() is { } s
            ? Convert.FromBase64String(s)
            : await http.GetByteArrayAsync(item.GetProperty("url").GetString(), ct);
        return new GeneratedImage(bytes, Sniff(bytes));
    }

    private static JsonDocument? ParseOrNull(string json)
    {
        try { return JsonDocument.Parse(json); }
        catch (JsonException) { return null; }
    }

    internal static ImageBytesKind Sniff(byte[] b)
    {
        bool At(int offset, string ascii) => b.Length >= offset + ascii.Length
            && ascii.Select((c, i) => b[offset + i] == c).All(x => x);
        return b.Length > 3 && b[0] == 0xFF && b[1] == 0xD8 && b[2] == 0xFF ? ImageBytesKind.Jpeg
            : At(1, "PNG") && b[0] == 0x89 ? ImageBytesKind.Png
            : At(0, "RIFF") && At(8, "WEBP") ? ImageBytesKind.WebP
            : At(0, "GIF8") ? ImageBytesKind.Gif
            : At(0, "BM") ? ImageBytesKind.Bmp
            : At(4, "ftypavif") ? ImageBytesKind.Avif
            : At(4, "ftyphei") || At(4, "ftypmif1") ? ImageBytesKind.Heif
            : ImageBytesKind.Unknown;
    }
}
