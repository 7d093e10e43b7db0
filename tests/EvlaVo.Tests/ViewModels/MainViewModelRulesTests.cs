using System.Net;
using EvlaVo.Helpers;
using EvlaVo.Models;
using EvlaVo.Models.Enums;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.Transcription;
using EvlaVo.ViewModels;
using Xunit;
using Stop = EvlaVo.Services.AIEnhancement.ImageBatchRunner.BatchStop;

namespace EvlaVo.Tests.ViewModels;

public class MainViewModelRulesTests
{
    /// <summary>
    /// Two references from different origins, so a test can tell from Redo.References which list a
    /// completion kept.
    /// </summary>
    private static readonly ReferenceImageSelection Ref1 = new("a.png", ReferenceImageOrigin.UserPicked);
    private static readonly ReferenceImageSelection Ref2 = new("b.png", ReferenceImageOrigin.AppReferences);

    [Fact]
    public void OrphanedPillHidesOnlyWhenIdleUnarmedAndVisible()
    {
        Assert.True(MainViewModel.ShouldHideOrphanedPill(RecordingState.Idle, ArmedAffordance.None, true));
        Assert.False(MainViewModel.ShouldHideOrphanedPill(RecordingState.Transcribing, ArmedAffordance.None, true));
        Assert.False(MainViewModel.ShouldHideOrphanedPill(RecordingState.Idle, ArmedAffordance.Retry, true));
    }

    [Fact]
    public void ProviderPillTextPicksWordingAndCapByFailure()
    {
        // With the third argument set, the quota wording wins even over the key wording a 401
        // would otherwise get.
        Assert.Equal("quota", MainViewModel.ProviderPillSafeText(
            new ProviderApiException(HttpStatusCode.Unauthorized, null, true), "bad key", "quota").Text);
        // On a 401 the provider's own message is dropped in favour of the key wording.
        Assert.Equal("bad key", MainViewModel.ProviderPillSafeText(
            new ProviderApiException(HttpStatusCode.Unauthorized, "ignored"), "bad key").Text);
        // Other provider errors show the provider's own message, capped at
        // ProviderMessageMaxCodeUnits.
        var own = MainViewModel.ProviderPillSafeText(new ProviderApiException(HttpStatusCode.BadRequest, "Model not found"), "k");
        Assert.Equal(("Model not found", MainViewModel.ProviderMessageMaxCodeUnits), (own.Text, own.MaxCodeUnits));
        // A bare HTTP failure gets fixed wording by status: a 503 asks to try again, a 400 reads
        // as rejected.
        Assert.Equal("Provider error — try again", MainViewModel.ProviderPillSafeText(
            new HttpRequestException("x", null, HttpStatusCode.ServiceUnavailable), "k").Text);
        Assert.Equal("Provider rejected the request", MainViewModel.ProviderPillSafeText(
            new HttpRequestException("x", null, HttpStatusCode.BadRequest), "k").Text);
    }

    [Fact]
    public void TranscriptionFailuresAreDescribedByKind()
    {
        Assert.Equal(MainViewModel.DiskFullPillMessage,
            MainViewModel.DescribeTranscriptionFailure(new ModelLocalIOException("full", new IOException())));
        Assert.Equal(MainViewModel.OutOfCreditsMessage, MainViewModel.DescribeTranscriptionFailure(
            new ProviderApiException(HttpStatusCode.Unauthorized, null, true)));
        Assert.Equal("Access denied — check key or permissions", MainViewModel.DescribeTranscriptionFailure(
            new HttpRequestException("x", null, HttpStatusCode.Forbidden)));
        Assert.Equal("Network error — check your connection",
            MainViewModel.DescribeTranscriptionFailure(new HttpRequestException("offline")));
        Assert.Equal("Transcription failed", MainViewModel.DescribeTranscriptionFailure(new InvalidOperationException()));
    }

    [Fact]
    public void RetryContextCarriesTheConsumedRetrysSkipsAndPicks()
    {
        var consumed = new MainViewModel.TranscriptionRetryContext("old.wav", "m", "en", "", null, 0, false,
            SkipEchoGate: true, UserModelPick: "picked", UserLanguagePick: "de");
        // The echo-gate skip and the user picks come from the consumed context, and the path comes
        // from the new arguments. The no-speech skip is not carried over.
        var ctx = MainViewModel.BuildRetryContext("new.wav", "m2", "fr", "id", null, 7, true, consumed);
        Assert.Equal(("new.wav", true, false, "picked", "de"),
            (ctx.WavPath, ctx.SkipEchoGate, ctx.SkipNoSpeechGate, ctx.UserModelPick, ctx.UserLanguagePick));
        // With no consumed context, arming from a no-speech block is what sets the no-speech skip.
        Assert.True(MainViewModel.BuildRetryContext("w", "m", "l", "", null, 0, false, null, armFromNoSpeechBlock: true).SkipNoSpeechGate);
    }

    /// <summary>
    /// The prompt, model and current references ([Ref1]) are fixed, so only the stop, the counts
    /// and the optional arguments vary per test.
    /// </summary>
    private static MainViewModel.BatchCompletionComposition Compose(Stop stop, int completed, int total,
        LastCommittedItem? last, Exception? failure = null, int? markerRow = null,
        IReadOnlyList<ReferenceImageSelection>? markerRearm = null, (string, MiniRecorderTone)? copied = null) =>
        MainViewModel.ComposeBatchCompletion(stop, completed, total, "a cat", null, AIProvider.OpenAI, "gpt-image-1",
            [Ref1], "ggml-small", "en", false, false, last, failure, markerRow, markerRearm, null, copied);

    [Fact]
    public void SingleImageSuccessTakesTheClipboardStatusAndMarksTheRow()
    {
        var last = new LastCommittedItem(5, "img.png", [Ref2], "16:9", "L", "high", null);
        var done = Compose(Stop.Completed, 1, 1, last, copied: ("Image copied", MiniRecorderTone.Success));
        Assert.Equal(("Image copied", 5, true, "a cat"), (done.Status, done.HistoryId, done.MarkerEligible, done.MarkerImagePath));
        Assert.Equal(("[Image generated]", "16:9"), (done.Redo.EnhancedText, done.Redo.PreviousImageAspect));
        Assert.Equal(new[] { Ref2 }, done.Redo.References);
        // A single-image success needs a clipboard status and throws without one.
        Assert.Throws<ArgumentNullException>(() => Compose(Stop.Completed, 1, 1, last));
    }

    [Fact]
    public void ProviderFailureMarksTheFailedRowAndRearmsItsReferences()
    {
        var last = new LastCommittedItem(5, "img.png", [Ref2], null, null, null, null);
        // The failed row (9) and its references ([Ref1]) take precedence over the last committed
        // item (5, [Ref2]).
        var done = Compose(Stop.ProviderFailure, 1, 3, last, new HttpRequestException("x", null, HttpStatusCode.BadRequest), 9, [Ref1]);
        Assert.Equal(("1 of 3 generated — Provider rejected the request", MiniRecorderTone.Error, 9, false),
            (done.Status, done.Tone, done.HistoryId, done.MarkerEligible));
        Assert.Null(done.Redo.EnhancedText);
        Assert.Equal(new[] { Ref1 }, done.Redo.References);
        // Without a marker row, the last committed item's id is used.
        Assert.Equal(5, Compose(Stop.ProviderFailure, 1, 3, last, new TimeoutException()).HistoryId);
    }

    [Fact]
    public void PartialStopsWarnAndNeverMarkTheRow()
    {
        var done = Compose(Stop.Cancelled, 0, 2, null);
        Assert.Equal(("Image generation cancelled", MiniRecorderTone.Warning, false, null),
            (done.Status, done.Tone, done.MarkerEligible, done.HistoryId));
        Assert.Equal(new[] { Ref1 }, done.Redo.References);
        // ShutdownRefused is out of range for a completion.
        Assert.Throws<ArgumentOutOfRangeException>(() => Compose(Stop.ShutdownRefused, 0, 2, null));
    }

    /// <summary>
    /// A redo that is armed while a held recording is also paired opens a chooser. With nothing
    /// armed, a held recording alone is re-transcribed.
    /// </summary>
    [Theory]
    [InlineData(ArmedAffordance.Retry, true, true, true, true, RedoLastAction.Retry)]
    [InlineData(ArmedAffordance.Redo, false, true, true, true, RedoLastAction.Chooser)]
    [InlineData(ArmedAffordance.Redo, true, true, false, false, RedoLastAction.Redo)]
    [InlineData(ArmedAffordance.None, false, false, true, false, RedoLastAction.RetranscribeLast)]
    [InlineData(ArmedAffordance.None, false, false, false, false, RedoLastAction.None)]
    public void RedoLastRoutesByWhatIsArmedAndKept(ArmedAffordance armed, bool retry, bool redo, bool held, bool paired,
        RedoLastAction expected) =>
        Assert.Equal(expected, RedoLastRouting.Decide(armed, retry, redo, held, paired));
}
