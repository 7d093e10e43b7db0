using EvlaVo.Services.Maintenance;
using Xunit;

namespace EvlaVo.Tests.Maintenance;

public class MaintenanceGateTests
{
    private sealed class Source(string name) : IMaintenanceStatusSource
    {
        public bool Busy;
        public string Name => name;
        public bool IsBlocking(out string detail) { detail = "busy"; return Busy; }
    }

    [Fact]
    public void OnlyOneLeaseAtATime()
    {
        var gate = new MaintenanceGate([]);
        Assert.True(gate.TryBeginUpdateApply(out var update));
        Assert.True(gate.IsApplyingUpdate);
        // RunTranscriptionCleanupAsync skips its pass on exactly this refusal while an update applies.
        Assert.False(gate.TryBeginCleanupPass(out _));
        Assert.False(gate.TryBeginErasure(out _));

        update.Dispose();
        Assert.False(gate.IsApplyingUpdate);
        Assert.True(gate.TryBeginCleanupPass(out var cleanup));
        cleanup.Dispose();
    }

    [Fact]
    public void NoLeaseWhileASourceBlocks()
    {
        var recording = new Source("recording");
        var gate = new MaintenanceGate([recording]);
        recording.Busy = true;

        Assert.False(gate.TryBeginErasure(out _));
        Assert.Contains("recording: busy", gate.Check().Blockers);

        recording.Busy = false;
        Assert.True(gate.TryBeginErasure(out var lease));
        Assert.True(gate.IsErasing);
        lease.Dispose();
    }
}
