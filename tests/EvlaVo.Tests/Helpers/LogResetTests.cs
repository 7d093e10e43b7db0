/*
 * Points AppPaths at a temp root, then checks that App.ClearAndReinitializeLogs deletes only .log
 * files, leaves Serilog writing to a new file, and does not delete files reached through a
 * symbolic link standing in for the logs folder. Dispose closes Serilog before removing the folder
 * so no log file is held open.
 */
using EvlaVo.Helpers;
using Xunit;

namespace EvlaVo.Tests.Helpers;

/// <summary>
/// Tests in the same xUnit collection run one at a time, which matters here because AppPaths and
/// the Serilog logger are process-wide.
/// </summary>
[Collection("App.Services")]
public sealed class LogResetTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("evlavo-logs-").FullName;

    public LogResetTests() => AppPaths.OverrideRoot(_root);

    public void Dispose()
    {
        Serilog.Log.CloseAndFlush();
        Directory.Delete(_root, true);
    }

    [Fact]
    public void Reset_deletes_only_log_files_and_leaves_a_logger_that_writes()
    {
        var logs = AppPaths.EnsureLogs();
        var oldLog = Path.Combine(logs, "evlavo-20000101.log");
        var notes = Path.Combine(logs, "notes.txt");
        File.WriteAllText(oldLog, "old");
        File.WriteAllText(notes, "keep");

        App.ClearAndReinitializeLogs();
        Serilog.Log.Information("after reset {Marker}", "marker-7f3");
        Serilog.Log.CloseAndFlush();

        Assert.False(File.Exists(oldLog));
        Assert.True(File.Exists(notes));
        // Exactly one .log file is left, and it is the one written after the reset.
        Assert.Contains("marker-7f3", File.ReadAllText(Assert.Single(Directory.GetFiles(logs, "*.log"))));
    }

    [Fact]
    public void Reset_refuses_to_delete_through_a_linked_log_folder()
    {
        var target = Directory.CreateDirectory(Path.Combine(_root, "elsewhere")).FullName;
        var kept = Path.Combine(target, "precious.log");
        File.WriteAllText(kept, "keep");
        Directory.CreateSymbolicLink(AppPaths.LogsDir, target);

        App.ClearAndReinitializeLogs();

        Assert.True(File.Exists(kept));
    }
}
