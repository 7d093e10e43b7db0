/*
 * Checks the pure decision functions of FirstUseFollowUpPolicy: which dictations get a follow-up,
 * when a copy result may still be shown, and what each follow-up kind presents. Each test passes
 * flags or epoch counters straight in and compares the returned flag or record, so no app state is
 * built.
 */
using EvlaVo.Services.AIEnhancement.LocalEngine;
using Xunit;

namespace EvlaVo.Tests.AIEnhancement;

public class FirstUseFollowUpPolicyTests
{
    [Fact]
    public void OnlyAWarmingUpDictationWhosePasteLandedIsFollowedUp()
    {
        Assert.True(FirstUseFollowUpPolicy.ShouldTrack(warmingUp: true, pasteLanded: true, partialDecodeRetry: false));
        Assert.False(FirstUseFollowUpPolicy.ShouldTrack(warmingUp: false, pasteLanded: true, partialDecodeRetry: false));
        Assert.False(FirstUseFollowUpPolicy.ShouldTrack(warmingUp: true, pasteLanded: false, partialDecodeRetry: false));
        // A partial-decode retry blocks tracking even when the engine is warming up and the paste
        // landed.
        Assert.False(FirstUseFollowUpPolicy.ShouldTrack(warmingUp: true, pasteLanded: true, partialDecodeRetry: true));
    }

    [Fact]
    public void ACopyResultShowsOnlyWhileIdleAndNoRecordingStartedSinceTheClick()
    {
        Assert.True(FirstUseFollowUpPolicy.ShowsCopyResult(recorderIdle: true, epochAtClick: 4, epochNow: 4));
        Assert.False(FirstUseFollowUpPolicy.ShowsCopyResult(recorderIdle: false, epochAtClick: 4, epochNow: 4));
        // Epoch 4 at the click and 5 now means a recording started in between, so the result is
        // withheld even though the recorder is idle.
        Assert.False(FirstUseFollowUpPolicy.ShowsCopyResult(recorderIdle: true, epochAtClick: 4, epochNow: 5));
    }

    [Fact]
    public void ReadyOffersTheCopyAndClearsTheRedoWhileNotMadeRearmsIt()
    {
        var ready = FirstUseFollowUpPolicy.Present(FirstUseFollowUpKind.Ready, sourceRedoStillArmed: true);
        Assert.Equal(new(true, false, FirstUseFollowUpPolicy.ReadyMessage, true), ready);
        var notMade = FirstUseFollowUpPolicy.Present(FirstUseFollowUpKind.NotMade, sourceRedoStillArmed: true);
        Assert.Equal(new(false, true, FirstUseFollowUpPolicy.NotMadeMessage, false), notMade);
        // With the source redo no longer armed, neither kind asks to rearm or clear it; the record
        // is compared by value in the lines above.
        Assert.False(FirstUseFollowUpPolicy.Present(FirstUseFollowUpKind.NotMade, sourceRedoStillArmed: false).RearmSourceRedo);
        Assert.False(FirstUseFollowUpPolicy.Present(FirstUseFollowUpKind.Ready, sourceRedoStillArmed: false).ClearSourceRedo);
    }
}
