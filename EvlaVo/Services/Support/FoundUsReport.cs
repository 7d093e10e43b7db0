using EvlaVo.Services.System;
namespace EvlaVo.Services.Support;

/// <summary>The user's answer to "how did you find us", sent once with the install report.</summary>
internal sealed class FoundUsReport(SettingsService settings)
{
    private const string Key = "foundUsChannel";

    public string? Channel => settings.GetString(Key, "") is { Length: > 0 } c ? c : null;
}
