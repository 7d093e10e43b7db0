using EvlaVo.Models.Enums;

namespace EvlaVo.Views;

/// <summary>Identifies one presentation of the pill, so input from an older one can be ignored.</summary>
public sealed class PillHandle;

public sealed record PillPresentation(
    PillHandle Handle,
    bool Visible,
    RecordingState State,
    string Text,
    MiniRecorderTone? Tone,
    AffordanceKind? Affordance,
    PillMessageAction MessageAction);

internal sealed class MiniRecorderPresentationController(IMiniRecorderRenderer renderer, IPillScheduler scheduler)
{
    private static readonly TimeSpan MessageLinger = TimeSpan.FromSeconds(5);
    private PillPresentation? _current;

    // A pill the user hid stays hidden, recordings included, until the tray shows it again.
    public bool IsUserHidden { get; private set; }

    public bool IsCurrent(PillHandle handle) => ReferenceEquals(handle, _current?.Handle);

    public void Present(bool visible, RecordingState state, string text, MiniRecorderTone? tone,
        AffordanceKind? affordance, PillMessageAction messageAction)
    {
        var presentation = new PillPresentation(new PillHandle(), visible, state, text, tone, affordance, messageAction);
        _current = presentation;
        Render();
        // A plain message on an idle pill with nothing to act on fades by itself.
        if (visible && state == RecordingState.Idle && affordance is null && messageAction == PillMessageAction.None)
            scheduler.Arm(MessageLinger, () =>
            {
                if (!ReferenceEquals(_current, presentation)) return;
                _current = presentation with { Visible = false };
                Render();
            });
    }

    public void HideByUser(PillHandle handle)
    {
        if (!IsCurrent(handle)) return;
        IsUserHidden = true;
        Render();
    }

    public bool ShowHidden()
    {
        if (!IsUserHidden) return false;
        IsUserHidden = false;
        Render();
        return true;
    }

    private void Render()
    {
        if (_current is { } p) renderer.Render(IsUserHidden ? p with { Visible = false } : p);
    }
}
