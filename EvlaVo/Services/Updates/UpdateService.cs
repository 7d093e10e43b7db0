using EvlaVo.Services.Maintenance;
using EvlaVo.Services.System;
using Serilog;
using Velopack;

namespace EvlaVo.Services.Updates;

internal sealed record RemoteUpdateInfo(string Version, object Native);

public sealed record UpdateCheckResult(UpdateCheckOutcome Outcome, string? Version = null, string? Error = null);

public sealed record ApplyResult(ApplyOutcome Outcome, string? Message = null);

internal sealed record ChangelogEntry(string Version, IReadOnlyList<string> Items);

internal sealed class UpdateService(SettingsService settings, IMaintenanceGate gate, IAppLifetime lifetime) : IUpdateService
{
    private const int DownloadAttempts = 3;
    private readonly SemaphoreSlim _checkLock = new(1, 1);
    private IVelopackUpdateSource? _source;
    private string? _sourceFeed;
    private RemoteUpdateInfo? _pending;
    private int _applyInFlight;

    public string CurrentVersion { get; } =
        typeof(UpdateService).Assembly.GetName().Version?.ToString(3) ?? "0.0.0";
    public DateTime? LastCheckedUtc { get; private set; }
    public string PendingUpdateVersion => _pending?.Version;
    public bool IsApplyInFlight => Volatile.Read(ref _applyInFlight) == 1;
    public int? ApplyProgressPercent { get; private set; }

    public event Action<int>? ApplyProgressChanged;
    public event Action<ApplyResult>? ApplyCompleted;
    public event Action<bool>? ApplyInFlightChanged;
    public event Action<int, int>? ApplyDownloadRetrying;
    public event Action<string>? PendingUpdateVersionChanged;

    private IVelopackUpdateSource Source()
    {
        var feed = settings.GetString("updateFeedUrl", "");
        if (string.IsNullOrWhiteSpace(feed)) throw new InvalidOperationException("No update feed is configured (setting updateFeedUrl).");
        if (_source is null || feed != _sourceFeed) (_source, _sourceFeed) = (new VelopackUpdateSource(feed), feed);
        return _source;
    }

    public async Task<UpdateCheckResult> CheckForUpdatesAsync(bool isManualCheck, CancellationToken ct = default)
    {
        if (!UpdateCheckFeature.IsEnabled) return new(UpdateCheckOutcome.Disabled);
        await _checkLock.WaitAsync(ct);
        try
        {
            var found = await Source().CheckForUpdatesAsync(ct);
            LastCheckedUtc = DateTime.UtcNow;
            if (found?.Version != _pending?.Version)
            {
                _pending = found;
                PendingUpdateVersionChanged?.Invoke(found?.Version);
            }
            Log.Information("Update check ({Kind}): {Result}", isManualCheck ? "manual" : "scheduled", found?.Version ?? "up to date");
            return found is null ? new(UpdateCheckOutcome.UpToDate) : new(UpdateCheckOutcome.UpdateAvailable, found.Version);
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            Log.Warning(ex, "Update check failed");
            return new(UpdateCheckOutcome.Error, Error: ex.Message);
        }
        finally
        {
            _checkLock.Release();
        }
    }

    public async Task<ApplyResult> ApplyAndRestartAsync(CancellationToken ct = default)
    {
        var pending = _pending;
        if (pending is null) return Complete(new(ApplyOutcome.NotPending));
        if (Interlocked.Exchange(ref _applyInFlight, 1) == 1) return new(ApplyOutcome.Blocked, "An update is already being applied.");
        ApplyInFlightChanged?.Invoke(true);
        IDisposable? lease = null;
        try
        {
            var source = Source();
            object token = null!;
            for (var attempt = 1; ; attempt++)
            {
                try
                {
                    token = await source.DownloadPendingUpdateAsync(pending, Progress, ct);
                    break;
                }
                catch (Exception ex) when (attempt < DownloadAttempts && !ct.IsCancellationRequested)
                {
                    Log.Warning(ex, "Update download attempt {Attempt} failed", attempt);
                    ApplyDownloadRetrying?.Invoke(attempt + 1, DownloadAttempts);
                    await Task.Delay(TimeSpan.FromSeconds(2 * attempt), ct);
                }
            }
            // The exclusive lease covers the apply alone, so dictation goes on while the update downloads.
            if (!gate.TryBeginUpdateApply(out lease)) return Ended(new(ApplyOutcome.Blocked, "Another task is running; the update waits for it."));
            source.ApplyDownloadedUpdate(token);
            Log.Information("Update {Version} downloaded; quitting so the installer can apply it", pending.Version);
            // The lease stays held: the app is quitting into the update and nothing else may start meanwhile.
            lifetime.RequestQuitForUpdate();
            return Complete(new(ApplyOutcome.ApplyInitiated));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Update apply failed");
            lease?.Dispose();
            return Ended(new(ApplyOutcome.Error, ex.Message));
        }

        ApplyResult Ended(ApplyResult r)
        {
            ApplyProgressPercent = null;
            Volatile.Write(ref _applyInFlight, 0);
            ApplyInFlightChanged?.Invoke(false);
            return Complete(r);
        }

        void Progress(int p)
        {
            ApplyProgressPercent = p;
            ApplyProgressChanged?.Invoke(p);
        }
    }

    private ApplyResult Complete(ApplyResult r)
    {
        ApplyCompleted?.Invoke(r);
        return r;
    }

    private sealed class VelopackUpdateSource(string feedUrl) : IVelopackUpdateSource
    {
        private readonly UpdateManager _manager = new(feedUrl);

        public async Task<RemoteUpdateInfo> CheckForUpdatesAsync(CancellationToken ct)
        {
            var info = await _manager.CheckForUpdatesAsync();
            return info is null ? null! : new RemoteUpdateInfo(info.TargetFullRelease.Version.ToString(), info);
        }

        public async Task<object> DownloadPendingUpdateAsync(RemoteUpdateInfo info, Action<int> progress, CancellationToken ct)
        {
            var update = (UpdateInfo)info.Native;
            await _manager.DownloadUpdatesAsync(update, progress, ct);
            return update.TargetFullRelease;
        }

        public void ApplyDownloadedUpdate(object downloadToken) =>
            _manager.WaitExitThenApplyUpdates((VelopackAsset)downloadToken, silent: true, restart: true);
    }
}
