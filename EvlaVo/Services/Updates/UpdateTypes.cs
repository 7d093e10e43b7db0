/*
 * Declares update contracts: a scheduler that raises availability events, a service that checks
 * for and applies updates while reporting progress, and an internal source wrapping Velopack. The
 * source's calls follow a chain, since CheckForUpdatesAsync yields the RemoteUpdateInfo that
 * DownloadPendingUpdateAsync takes, and the object it returns is the token ApplyDownloadedUpdate
 * needs.
 */
using System;
using System.Threading;
using System.Threading.Tasks;

namespace EvlaVo.Services.Updates;

public enum ApplyOutcome
{
    ApplyInitiated,
    Blocked,
    NotPending,
    Error,
}

public interface IInstallSourceReporter
{
    Task RunAsync(bool networkProven, CancellationToken ct);
}

public interface IUpdateScheduler
{
    event Action<string> UpdateAvailableDetected;
    event Action<string> UpdateReadyToInstall;
    event Action UpdateNoLongerAvailable;
    void Start();
    void Stop();
    void OnAutomaticSettingChanged(bool enabled);
}

public interface IUpdateService
{
    string CurrentVersion { get; }
    DateTime? LastCheckedUtc { get; }
    string PendingUpdateVersion { get; }
    bool IsApplyInFlight { get; }
    /// <summary>
    /// Nullable, so having no percentage is a separate state from 0 percent.
    /// </summary>
    int? ApplyProgressPercent { get; }
    event Action<int> ApplyProgressChanged;
    event Action<ApplyResult> ApplyCompleted;
    event Action<bool> ApplyInFlightChanged;
    event Action<int, int> ApplyDownloadRetrying;
    event Action<string> PendingUpdateVersionChanged;
    Task<UpdateCheckResult> CheckForUpdatesAsync(bool isManualCheck, CancellationToken ct = default);
    Task<ApplyResult> ApplyAndRestartAsync(CancellationToken ct = default);
}

/// <summary>
/// The download token is typed object, so only this source's own download result fits
/// ApplyDownloadedUpdate.
/// </summary>
internal interface IVelopackUpdateSource
{
    Task<RemoteUpdateInfo> CheckForUpdatesAsync(CancellationToken ct);
    Task<object> DownloadPendingUpdateAsync(RemoteUpdateInfo info, Action<int> progress, CancellationToken ct);
    void ApplyDownloadedUpdate(object downloadToken);
}

internal static class UpdateCheckFeature
{
    public const bool IsEnabled = true;
}

public enum UpdateCheckOutcome
{
    Disabled,
    UpToDate,
    UpdateAvailable,
    Error,
}
