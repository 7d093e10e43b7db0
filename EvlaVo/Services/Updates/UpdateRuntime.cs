using System.Net.Http.Json;
using System.Net.NetworkInformation;
using EvlaVo.Services.Support;
using EvlaVo.Services.System;
using Serilog;

namespace EvlaVo.Services.Updates;

internal sealed class UpdateScheduler(IUpdateService updates, SettingsService settings) : IUpdateScheduler
{
    private static readonly TimeSpan FirstCheck = TimeSpan.FromMinutes(2), Interval = TimeSpan.FromHours(4);
    private Timer? _timer;
    private bool _automatic;
    private string? _known;

    public event Action<string>? UpdateAvailableDetected;
    public event Action<string>? UpdateReadyToInstall;
    public event Action? UpdateNoLongerAvailable;

    public void Start()
    {
        _automatic = settings.GetBool("autoInstallUpdates", true);
        _timer ??= new Timer(_ => _ = CheckAsync(), null, FirstCheck, Interval);
    }

    public void Stop()
    {
        _timer?.Dispose();
        _timer = null;
    }

    public void OnAutomaticSettingChanged(bool enabled)
    {
        _automatic = enabled;
        if (enabled && _known is { } v) UpdateReadyToInstall?.Invoke(v);
    }

    internal async Task CheckAsync()
    {
        var r = await updates.CheckForUpdatesAsync(false);
        if (r.Outcome == UpdateCheckOutcome.UpdateAvailable && r.Version != _known)
        {
            _known = r.Version;
            UpdateAvailableDetected?.Invoke(r.Version!);
            if (_automatic) UpdateReadyToInstall?.Invoke(r.Version!);
        }
        else if (r.Outcome == UpdateCheckOutcome.UpToDate && _known is not null)
        {
            // The feed withdrew the release this session had offered.
            _known = null;
            UpdateNoLongerAvailable?.Invoke();
        }
    }
}

/// <summary>Applies a ready update once the app is idle; a refused apply is retried until the update goes away.</summary>
internal sealed class AutoUpdateInstaller(IUpdateScheduler scheduler, IUpdateService updates)
{
    private static readonly TimeSpan RetryAfter = TimeSpan.FromMinutes(5);
    private CancellationTokenSource? _cts;

    public void Start()
    {
        scheduler.UpdateReadyToInstall += OnReady;
        scheduler.UpdateNoLongerAvailable += Cancel;
    }

    public void Stop()
    {
        scheduler.UpdateReadyToInstall -= OnReady;
        scheduler.UpdateNoLongerAvailable -= Cancel;
        Cancel();
    }

    private void Cancel() => Interlocked.Exchange(ref _cts, null)?.Cancel();

    private void OnReady(string version)
    {
        Cancel();
        var cts = _cts = new CancellationTokenSource();
        _ = Task.Run(async () =>
        {
            while (!cts.IsCancellationRequested)
            {
                var r = await updates.ApplyAndRestartAsync(cts.Token);
                Log.Information("Automatic update {Version}: {Outcome}", version, r.Outcome);
                // A blocked apply waits its turn; a failed download is tried again later.
                if (r.Outcome is not (ApplyOutcome.Blocked or ApplyOutcome.Error)) return;
                try { await Task.Delay(RetryAfter, cts.Token); } catch (OperationCanceledException) { return; }
            }
        });
    }
}

/// <summary>Tells the licence server once per install how it was installed and found, for install counts.</summary>
internal sealed class InstallSourceReporter(SettingsService settings, IHttpClientFactory http, FoundUsReport foundUs) : IInstallSourceReporter
{
    private const string DoneKey = "installSourceReported";

    public async Task RunAsync(bool networkProven, CancellationToken ct)
    {
        if (settings.GetBool(DoneKey, false) || !(networkProven || NetworkInterface.GetIsNetworkAvailable())) return;
        var source = File.Exists(Path.Combine(AppContext.BaseDirectory, "..", "Update.exe")) ? "installer" : "portable";
        try
        {
            using var client = http.CreateClient("licensing");
            using var resp = await client.PostAsJsonAsync("v1/installs", new { source, version = typeof(App).Assembly.GetName().Version?.ToString(3), foundUs = foundUs.Channel }, ct);
            if (resp.IsSuccessStatusCode) settings.SetBool(DoneKey, true);
            else Log.Information("Install source report refused ({Status}); retried next launch", (int)resp.StatusCode);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException)
        {
            Log.Debug(ex, "Install source report not sent");
        }
    }
}

internal sealed class UpdateRuntimeCoordinator(IUpdateScheduler scheduler, AutoUpdateInstaller installer, IInstallSourceReporter reporter)
{
    private readonly CancellationTokenSource _cts = new();

    public void Start()
    {
        scheduler.Start();
        installer.Start();
        _ = reporter.RunAsync(false, _cts.Token);
    }

    public void Stop()
    {
        _cts.Cancel();
        installer.Stop();
        scheduler.Stop();
    }
}
