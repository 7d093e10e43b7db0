using System.Runtime.InteropServices;
using System.Text;
using EvlaVo.Services.System;

namespace EvlaVo.Services.AIEnhancement;

/// <summary>
/// API keys per provider, kept in the settings file encrypted with Windows' DPAPI for the current user.
/// </summary>
internal sealed class ApiKeyManager(SettingsService settings)
{
    private static string KeyOf(AIProvider provider) => $"apiKey.{provider}";

    internal string? GetKey(AIProvider provider)
    {
        if (settings.GetString(KeyOf(provider), "") is not { Length: > 0 } sealedKey) return null;
        // A key sealed by another Windows user or PC, or a damaged one, counts as no key.
        try { return Encoding.UTF8.GetString(Dpapi(Convert.FromBase64String(sealedKey), protect: false)); }
        catch (Exception ex) when (ex is FormatException or global::System.ComponentModel.Win32Exception) { return null; }
    }

    internal void SetKey(AIProvider provider, string key)
    {
        key = key.Trim();
        if (FormatProblem(provider, key) is { } problem) throw new InvalidApiKeyFormatException(problem);
        settings.SetString(KeyOf(provider), Convert.ToBase64String(Dpapi(Encoding.UTF8.GetBytes(key), protect: true)));
        settings.Flush();
    }

    internal static string? FormatProblem(AIProvider provider, string key)
    {
        var prefix = provider switch
        {
            AIProvider.Anthropic => "sk-ant-",
            AIProvider.OpenRouter => "sk-or-",
            AIProvider.Groq => "gsk_",
            AIProvider.Gemini => "AIza",
            AIProvider.OpenAI => "sk-",
            _ => "",
        };
        return key.Length < 16 || key.Any(char.IsWhiteSpace) ? $"That doesn't look like a {AIProviderDisplay.Label(provider)} API key"
            : !key.StartsWith(prefix, StringComparison.Ordinal) ? $"{AIProviderDisplay.Label(provider)} API keys start with \"{prefix}\""
            : null;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct Blob
    {
        public int Size;
        public IntPtr Data;
    }

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptProtectData(ref Blob input, string? description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    [DllImport("crypt32.dll", SetLastError = true)]
    private static extern bool CryptUnprotectData(ref Blob input, IntPtr description, IntPtr entropy, IntPtr reserved, IntPtr prompt, int flags, out Blob output);

    internal static byte[] Dpapi(byte[] data, bool protect)
    {
        var handle = GCHandle.Alloc(data, GCHandleType.Pinned);
        try
        {
            var input = new Blob { Size = data.Length, Data = handle.AddrOfPinnedObject() };
            const int uiForbidden = 1;
            var ok = protect
                ? CryptProtectData(ref input, null, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, uiForbidden, out var output)
                : CryptUnprotectData(ref input, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero, uiForbidden, out output);
            if (!ok) throw new global::System.ComponentModel.Win32Exception(Marshal.GetLastWin32Error());
            var result = new byte[output.Size];
            Marshal.Copy(output.Data, result, 0, output.Size);
            Marshal.FreeHGlobal(output.Data);
            return result;
        }
        finally
        {
            handle.Free();
        }
    }
}
