using EvlaVo.Helpers;
using EvlaVo.Models.Enums;

namespace EvlaVo.ViewModels;

/// <summary>Where the redo-or-retry hotkey goes, from what the pill offers and what is kept.</summary>
internal static class RedoLastRouting
{
    internal static RedoLastAction Decide(ArmedAffordance armedAffordance, bool retryArmed, bool hasRedoContext,
        bool heldRecording, bool heldRecordingPaired) =>
        // What the pill shows wins; a kept take paired with its redo lets the user choose between the two.
        armedAffordance == ArmedAffordance.Retry && retryArmed ? RedoLastAction.Retry
        : heldRecording && heldRecordingPaired ? RedoLastAction.Chooser
        : armedAffordance == ArmedAffordance.Redo && hasRedoContext ? RedoLastAction.Redo
        : retryArmed ? RedoLastAction.Retry
        : heldRecording ? RedoLastAction.RetranscribeLast
        : hasRedoContext ? RedoLastAction.Redo
        : RedoLastAction.None;
}

/// <summary>
/// A quality (or thinking) picker's requested value, kept apart from what the combo shows: a
/// repopulate for a model that lacks the value does not forget it.
/// </summary>
internal sealed class QualitySelectionTracker(string? requested)
{
    private int _populating;

    public string? Requested { get; private set; } = requested;
    public bool IsPopulating => _populating > 0;

    public void NoteUserPick(string? value)
    {
        if (value is not null) Requested = value;
    }

    public IDisposable BeginPopulate()
    {
        _populating++;
        return new ReleaseOnDispose(() => _populating--);
    }
}

/// <summary>Reports on the caller's thread, unlike Progress&lt;T&gt;, so a bar sees every step in order.</summary>
internal sealed class SynchronousProgress<T>(Action<T> report) : IProgress<T>
{
    public void Report(T value) => report(value);
}

