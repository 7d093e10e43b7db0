using System.Security.Cryptography;
using System.Text;
using Serilog;
using EvlaVo.Services.System;
using EvlaVo.Views.Pages;

namespace EvlaVo.Services.Legal;

/// <summary>
/// The licence terms and privacy notice shipped in the Legal folder beside the app. Acceptance is
/// stored as the bundle's hash, so changed terms are asked for again.
/// </summary>
internal sealed class LegalAcceptanceService
{
    private const string AcceptedKey = "legalAcceptedVersion";
    private readonly SettingsService _settings;
    private readonly string _dir;

    public LegalAcceptanceService(SettingsService settings) : this(settings, Path.Combine(AppContext.BaseDirectory, "Legal")) { }

    internal LegalAcceptanceService(SettingsService settings, string dir)
    {
        _settings = settings;
        _dir = dir;
    }

    internal static string FileName(LegalDocument document) => document == LegalDocument.Eula ? "EULA.md" : "PRIVACY.md";

    public string GetText(LegalDocument document) => File.ReadAllText(Path.Combine(_dir, FileName(document)));

    public bool BundleHealthy => Enum.GetValues<LegalDocument>().All(d =>
    {
        try { return GetText(d).Trim().Length > 0; }
        catch (Exception ex)
        {
            Log.Error(ex, "Legal document {Document} unreadable", d);
            return false;
        }
    });

    // The documents ship with the app and cannot change while it runs, so they are hashed once.
    private string? _bundleVersion;
    public string BundleVersion => _bundleVersion ??= Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(
        string.Concat(Enum.GetValues<LegalDocument>().Select(GetText)))))[..16];

    public bool RequiresPromptAtStartup() => _settings.GetString(AcceptedKey, "") != BundleVersion;

    public void Accept()
    {
        _settings.SetString(AcceptedKey, BundleVersion);
        _settings.Flush();
        Log.Information("Legal terms {Version} accepted", BundleVersion);
    }
}
