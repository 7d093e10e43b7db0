using EvlaVo.Helpers;
using EvlaVo.Services.System;
using Xunit;

namespace EvlaVo.Tests.Helpers;

public sealed class SettingsTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("evlavo-settings-").FullName;
    private string SettingsPath => Path.Combine(_dir, "settings.json");

    public void Dispose() => Directory.Delete(_dir, true);

    [Fact]
    public void Written_settings_are_read_back_by_a_new_instance_and_the_pre_boot_readers()
    {
        var settings = new SettingsService(SettingsPath);
        settings.SetString("selectedModelName", "ggml-base");
        settings.SetBool(CrashOptInReader.Key, true);
        settings.SetBool(VerboseLoggingReader.Key, true);
        settings.SetBool(GpuAccelerationReader.Key, false);
        settings.SetString("expressBuiltInPending", "model-a");
        Assert.True(settings.Remove("expressBuiltInPending"));

        var reread = new SettingsService(SettingsPath);
        Assert.Equal("ggml-base", reread.GetString("selectedModelName", ""));
        Assert.True(reread.GetBool(CrashOptInReader.Key, false));
        Assert.False(reread.Contains("expressBuiltInPending"));
        Assert.Equal("fallback", reread.GetString("expressBuiltInPending", "fallback"));

        Assert.Equal(PreBootSetting.True, CrashOptInReader.Read(SettingsPath));
        Assert.True(VerboseLoggingReader.Read(SettingsPath));
        Assert.False(GpuAccelerationReader.Read(SettingsPath));
    }

    [Fact]
    public void Readers_keep_absent_file_absent_key_and_unreadable_apart()
    {
        Assert.Equal(PreBootSetting.FileAbsent, CrashOptInReader.Read(SettingsPath));
        Assert.True(GpuAccelerationReader.Read(SettingsPath));

        File.WriteAllText(SettingsPath, "{\"other\": true}");
        Assert.Equal(PreBootSetting.KeyAbsent, CrashOptInReader.Read(SettingsPath));
        Assert.False(VerboseLoggingReader.Read(SettingsPath));
        Assert.True(GpuAccelerationReader.Read(SettingsPath));

        File.WriteAllText(SettingsPath, "{\"crashReportsOptIn\": tru");
        Assert.Equal(PreBootSetting.Unreadable, CrashOptInReader.Read(SettingsPath));
        Assert.False(GpuAccelerationReader.Read(SettingsPath));
        // The service starts from defaults on the same file and replaces it on the next save.
        var settings = new SettingsService(SettingsPath);
        Assert.True(settings.GetBool("isHistoryEnabled", true));
        settings.SetBool(CrashOptInReader.Key, false);
        Assert.Equal(PreBootSetting.False, CrashOptInReader.Read(SettingsPath));
    }
}
