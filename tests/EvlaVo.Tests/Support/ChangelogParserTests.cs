using EvlaVo.Services.Support;
using Xunit;

namespace EvlaVo.Tests.Support;

public class ChangelogParserTests
{
    [Fact]
    public void EntriesNewerThanTakesTheVersionsBetweenSeenAndCurrent()
    {
        var path = Path.GetTempFileName();
        File.WriteAllText(path, """
            # Changelog
            ## 2.0.0
            - future
            ## [1.2.0] - 2026-01-02
            - faster start
            * new tray menu
            ## 1.10.0
            - out of order
            ## 1.1.0
            - fix crash
            ## 1.0.0
            - first
            """);

        var entries = new ChangelogParser(path).EntriesNewerThan("1.0.0", "1.10.0");

        Assert.Equal(["1.10.0", "1.2.0", "1.1.0"], entries.Select(e => e.Version));
        Assert.Equal(["faster start", "new tray menu"], entries[1].Items);
        Assert.True(ChangelogVersion.IsNewer("1.10.0", "1.9.0"));
    }
}
