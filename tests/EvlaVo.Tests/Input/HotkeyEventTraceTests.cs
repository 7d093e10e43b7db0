using EvlaVo.Services.Input;
using SharpHook.Native;
using Xunit;

namespace EvlaVo.Tests.Input;

public sealed class HotkeyEventTraceTests
{
    [Theory]
    [InlineData(0xA5u, KeyCode.VcF9, true)]   // right Alt: half of an AltGr pair
    [InlineData(0x11u, KeyCode.VcA, true)]    // generic Control
    [InlineData(0x78u, KeyCode.VcF9, true)]   // the F9 trigger itself
    [InlineData(0x41u, KeyCode.VcF9, false)]  // a letter that is not the trigger
    [InlineData(0x41u, KeyCode.VcA, false)]   // a typing-key trigger stays out of the log
    [InlineData(0x20u, KeyCode.VcSpace, false)]
    public void ShouldTrace_keeps_modifiers_and_a_non_typing_trigger(uint vk, KeyCode trigger, bool expected)
        => Assert.Equal(expected, HotkeyEventTrace.ShouldTrace(vk, trigger));

    [Fact]
    public void Render_names_message_vk_and_flags()
    {
        Assert.Equal("Hook trace #1 g2: installed",
            HotkeyEventTrace.Render(new HotkeyEventTrace.TraceEvent(1, 2, true, 0, 0, 0, 0, 99, 0)));
        Assert.Equal("Hook trace #7 g1: SYSKEYUP vk=0xA5 scan=0x38 flags=UP|EXTENDED|INJECTED|0x100 tick=1234 extra=0xFF",
            HotkeyEventTrace.Render(new HotkeyEventTrace.TraceEvent(7, 1, false, 0x105, 0xA5, 0x38, 0x191, 1234, 0xFF)));
        Assert.Equal("Hook trace #8 g1: 0x0200 vk=0x41 scan=0x1E flags=none tick=5 extra=0x0",
            HotkeyEventTrace.Render(new HotkeyEventTrace.TraceEvent(8, 1, false, 0x200, 0x41, 0x1E, 0, 5, 0)));
    }
}
