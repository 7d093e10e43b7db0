using EvlaVo.Helpers;
using Microsoft.Extensions.DependencyInjection;
using Serilog;

namespace EvlaVo.Services.Maintenance;

public sealed record MaintenanceStatus(string? Operation, IReadOnlyList<string> Blockers);

/// <summary>
/// Only one maintenance operation runs at a time, and none runs while any registered source reports
/// busy.
/// </summary>
internal sealed class MaintenanceGate : IMaintenanceGate
{
    private readonly object _lock = new();
    private readonly List<IMaintenanceStatusSource> _sources = [];
    private string? _operation;

    public MaintenanceGate(IEnumerable<IMaintenanceStatusSource> sources)
    {
        foreach (var s in sources) Register(s);
    }

    public bool IsApplyingUpdate { get { lock (_lock) return _operation == UpdateApply; } }
    public bool IsErasing { get { lock (_lock) return _operation == Erasure; } }

    private const string UpdateApply = "update apply", Erasure = "erasure";

    public IDisposable Register(IMaintenanceStatusSource source)
    {
        lock (_lock) _sources.Add(source);
        // The returned handle removes the source again, after which checks stop asking it.
        return new ReleaseOnDispose(() => { lock (_lock) _sources.Remove(source); });
    }

    public MaintenanceStatus Check()
    {
        // Source callbacks run while the lock is held, so a slow source delays every gate call.
        lock (_lock) return new(_operation, Blockers());
    }

    public bool TryBeginUpdateApply(out IDisposable lease) => TryBegin(UpdateApply, out lease);
    public bool TryBeginErasure(out IDisposable lease) => TryBegin(Erasure, out lease);
    public bool TryBeginCleanupPass(out IDisposable lease) => TryBegin("cleanup pass", out lease);
    public bool TryBeginLicenseRevalidation(out IDisposable lease) => TryBegin("license revalidation", out lease);
    public bool TryBeginDataExport(out IDisposable lease) => TryBegin("data export", out lease);

    private bool TryBegin(string operation, out IDisposable lease)
    {
        lock (_lock)
        {
            var blockers = Blockers();
            // The check and the claim happen under one lock, so two callers cannot both begin.
            if (_operation is not null || blockers.Count > 0)
            {
                Log.Information("Maintenance {Operation} refused: {Current} {Blockers}", operation, _operation, blockers);
                // lease is null whenever false is returned.
                lease = null!;
                return false;
            }
            _operation = operation;
        }
        // Releasing the lease clears the operation and lets the next TryBegin succeed.
        lease = new ReleaseOnDispose(() => { lock (_lock) _operation = null; });
        return true;
    }

    private List<string> Blockers()
    {
        var list = new List<string>();
        foreach (var s in _sources)
        {
            try { if (s.IsBlocking(out var detail)) list.Add($"{s.Name}: {detail}"); }
            // A source that cannot answer is counted as busy, so destructive work never runs on a guess.
            catch (Exception ex) { list.Add($"{s.Name}: {ex.Message}"); }
        }
        return list;
    }
}

internal static class MaintenanceSourcesWiring
{
    /// <summary>
    /// Each function is polled on every check, and true from any of them blocks all maintenance
    /// operations.
    /// </summary>
    public static void Register(IServiceCollection services, Func<bool> fileTranscribing, Func<bool> recordingPipelineBusy,
        Func<bool> modelDownloading, Func<bool> clipboardRestorePending, Func<bool> imageJobRunning)
    {
        Add("file transcription", fileTranscribing, "a file is being transcribed");
        Add("recording pipeline", recordingPipelineBusy, "a recording is in progress");
        Add("model download", modelDownloading, "a model is downloading");
        Add("clipboard", clipboardRestorePending, "the clipboard is waiting to be restored");
        Add("image job", imageJobRunning, "an image is being generated");

        void Add(string name, Func<bool> busy, string detail) =>
            services.AddSingleton<IMaintenanceStatusSource>(new BusySource(name, busy, detail));
    }

    private sealed class BusySource(string name, Func<bool> busy, string busyDetail) : IMaintenanceStatusSource
    {
        public string Name => name;

        public bool IsBlocking(out string detail)
        {
            var b = busy();
            // The detail is only meaningful when busy.
            detail = b ? busyDetail : "";
            return b;
        }
    }
}
