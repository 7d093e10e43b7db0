/*
 * Checks RetainedWavLedger.DrainBestEffort, the quit-time handling of retained recordings: with
 * the flag false retained WAVs are deleted, with it true they are moved into the debug folder, and
 * a WAV that was never retained stays either way. HoldTwo retains one take through
 * LastRecordingSlot.Hold and one directly through Retain.
 */
using EvlaVo.Services.Audio;
using EvlaVo.ViewModels;
using Xunit;

namespace EvlaVo.Tests.Audio;

public sealed class RetainedWavDrainTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evlavo-retained-").FullName;
    /// <summary>
    /// Creates the folder on every access, so Wav can always write into it.
    /// </summary>
    private string Recordings => Directory.CreateDirectory(Path.Combine(_root, "recordings")).FullName;
    private string DebugDir => Path.Combine(_root, "recordings-debug");

    public void Dispose() => Directory.Delete(_root, true);

    private string Wav(string name)
    {
        var path = Path.Combine(Recordings, name);
        File.WriteAllBytes(path, [1, 2, 3]);
        return path;
    }

    // What quit drains: the take held for transcribe-again and a failed attempt's WAV.
    private (RetainedWavLedger Ledger, string Held, string Failed, string Other) HoldTwo()
    {
        var ledger = new RetainedWavLedger();
        // The replace callback throws; HoldTwo holds only one take, so it is never reached.
        var slot = new LastRecordingSlot(ledger, (_, _) => throw new InvalidOperationException("nothing is replaced"));
        var held = Wav("held.wav");
        slot.Hold(new MainViewModel.TranscriptionRetryContext(held, "m", "auto", "", null, 0, false));
        var failed = Wav("failed.wav");
        ledger.Retain(failed);
        return (ledger, held, failed, Wav("not-retained.wav"));
    }

    [Fact]
    public void Quit_deletes_retained_recordings_without_the_debug_setting()
    {
        var (ledger, held, failed, other) = HoldTwo();

        ledger.DrainBestEffort(false, DebugDir, DebugDir);

        Assert.False(File.Exists(held));
        Assert.False(File.Exists(failed));
        Assert.True(File.Exists(other));
        // With the setting off nothing is moved, so the debug folder is never created.
        Assert.False(Directory.Exists(DebugDir));
        Assert.False(ledger.IsRetained(held));
    }

    [Fact]
    public void Quit_moves_retained_recordings_to_the_debug_folder_with_the_setting()
    {
        var (ledger, held, failed, other) = HoldTwo();
        // A retained file already inside the debug folder stays where it is and is dropped from
        // the ledger.
        var alreadyKept = Path.Combine(Directory.CreateDirectory(DebugDir).FullName, "kept.wav");
        File.WriteAllBytes(alreadyKept, [4]);
        ledger.Retain(alreadyKept);

        ledger.DrainBestEffort(true, DebugDir, DebugDir);

        Assert.False(File.Exists(held));
        Assert.True(File.Exists(Path.Combine(DebugDir, "held.wav")));
        Assert.True(File.Exists(Path.Combine(DebugDir, "failed.wav")));
        Assert.True(File.Exists(alreadyKept));
        Assert.True(File.Exists(other));
        Assert.False(ledger.IsRetained(alreadyKept));
    }
}
