using EvlaVo.Services.Transcription;
using Xunit;

namespace EvlaVo.Tests.Transcription;

public class BackgroundDownloadsTests
{
    [Fact]
    public void CardCancelStopsTheDownloadAndKeepsItListedUntilRestarted()
    {
        var downloads = BackgroundDownloads.Instance;
        var key = "test-" + Guid.NewGuid();
        DownloadRow Row() => Assert.Single(downloads.Snapshot(), r => r.Key == key);
        using var cardCancel = new CancellationTokenSource();
        var heard = new List<double>();
        // Begun as MainViewModel's model preflight begins it.
        using (var handle = downloads.Begin(key, "Whisper Base", 1000, cardCancel.Cancel, false))
        using (downloads.Listen(key, heard.Add))
        {
            handle.Report(0.25);
            Assert.Equal((0.25, false, true), (Row().Fraction, Row().Stopped, Row().CanCancel));
            Assert.Equal(new[] { 0.25 }, heard);

            downloads.Cancel(key);
            Assert.True(cardCancel.IsCancellationRequested);
        }
        // The download's own end after the cancel leaves the user's cancel standing.
        Assert.Equal((true, "Cancelled"), (Row().Stopped, Row().Note));
        Assert.True(downloads.WasCancelledByUser(key));

        downloads.Restart(key);
        Assert.DoesNotContain(downloads.Snapshot(), r => r.Key == key);
        Assert.False(downloads.WasCancelledByUser(key));
    }
}
