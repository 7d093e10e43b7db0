/*
 * Declares the mini recorder's renderer and scheduler contracts; each renderer event passes the
 * PillHandle it concerns.
 */
using System;

namespace EvlaVo.Views;

public enum AffordanceKind
{
    Redo,
    Retry,
}

public interface IMiniRecorderRenderer
{
    void Render(PillPresentation presentation);
    event Action<PillHandle> DismissRequested;
    event Action<PillHandle> ActionRequested;
    event Action<PillHandle> StopRequested;
    event Action<PillHandle> HideRequested;
    event Action<PillHandle> MessageActionRequested;
}

/// <summary>
/// Pairs a clock with a one-shot arm call; delay is nullable, so a call can pass no delay at all.
/// </summary>
internal interface IPillScheduler
{
    DateTimeOffset UtcNow { get; }
    void Arm(TimeSpan? delay, Action onFire);
}
