using System.Reflection;
using EvlaVo.Services.AppMode;
using EvlaVo.Services.Input;
using EvlaVo.Services.System;
using Xunit;

namespace EvlaVo.Tests.Input;

public class PromptHotkeyTests
{
    [Fact]
    public async Task RegisteredPromptHotkeyRaisesItsPromptAndAnInvalidOneIsIgnored()
    {
        var settings = new SettingsService(Path.Combine(Directory.CreateTempSubdirectory("evlavo-keys-").FullName, "s.json"));
        using var hotkeys = new HotkeyService(settings, new WatchdogForegroundObserver(new ActiveWindowService()));
        var pressed = new TaskCompletionSource<string>(TaskCreationOptions.RunContinuationsAsynchronously);
        hotkeys.PromptHotkeyPressed += id => pressed.TrySetResult(id);
        hotkeys.RegisterPromptHotkeys([("bad", "P"), ("good", "Ctrl+Alt+P")]);

        // The keyboard hook's callback hands each key to Handle; true swallows the key.
        var handle = typeof(HotkeyService).GetMethod("Handle", BindingFlags.Instance | BindingFlags.NonPublic)!;
        bool Key(int vk, bool down) => (bool)handle.Invoke(hotkeys, [vk, down])!;
        Assert.False(Key('P', true));
        Key('P', false);
        Key(0xA2, true);
        Key(0xA4, true);
        Assert.True(Key('P', true));
        Assert.Equal("good", await pressed.Task.WaitAsync(TimeSpan.FromSeconds(5)));
    }
}
