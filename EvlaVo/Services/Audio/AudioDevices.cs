/*
 * Tracks capture devices and records dictation to 16 kHz mono WAV files. The chosen microphone id
 * lives in settings. It is resolved to a friendly name, with one fresh device listing if the
 * cached list lacks it, and then matched by name prefix to a WinMM device number. An optional
 * standing stream keeps the microphone open with a half-second pre-roll. A recording claims that
 * stream if it is live and has carried sound, and otherwise opens its own capture. Stopping
 * releases the claim or capture, waits briefly for the last buffer, closes the file, asks the
 * standing stream to check itself, then prepares the audio and counts speech cuts.
 */
using NAudio.CoreAudioApi;
using NAudio.Wave;
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.Services.System;

namespace EvlaVo.Services.Audio;

internal sealed record AudioDeviceInfo(string Id, string Name);

internal sealed record RecordingDeviceResolution(RecordingDeviceResolutionKind Kind, string? Name);

public sealed record RenderMuteAttempt(bool Muted, string? EndpointId);

internal sealed class AudioDeviceManager
{
    /// <summary>
    /// Replaced whole on each refresh, so readers see either the old or the new list. It starts
    /// empty, so cached lookups return null until the first refresh.
    /// </summary>
    private volatile IReadOnlyList<AudioDeviceInfo> _devices = [];

    /// <summary>
    /// Ids compare exactly and case-sensitively; an unknown id gives null.
    /// </summary>
    public string? FindCachedName(string id) => _devices.FirstOrDefault(d => d.Id == id)?.Name;

    /// <summary>
    /// Enumerates only active capture endpoints on a worker thread, then stores the list and
    /// returns it.
    /// </summary>
    public Task<IReadOnlyList<AudioDeviceInfo>> RefreshDevicesFreshAsync() => Task.Run(() =>
    {
        using var enumerator = new MMDeviceEnumerator();
        IReadOnlyList<AudioDeviceInfo> list = enumerator.EnumerateAudioEndPoints(DataFlow.Capture, DeviceState.Active)
            .Select(d => new AudioDeviceInfo(d.ID, d.FriendlyName)).ToList();
        return _devices = list;
    });
}

// Windows is asked afresh only for an id the cached list lacks: a device plugged in since.
internal sealed class RecordingDeviceLedger(Func<string, string?> findCachedName, Func<Task> refreshFresh)
{
    /// <summary>
    /// At most one refresh per call. An id still missing afterwards, such as an unplugged device,
    /// gives null.
    /// </summary>
    public async Task<string?> FindNameAsync(string id)
    {
        if (findCachedName(id) is { } name) return name;
        await refreshFresh().ConfigureAwait(false);
        return findCachedName(id);
    }
}

// Capture is 16 kHz mono 16-bit, what the engines take; Windows converts the device's format.
internal sealed class RecordingDeviceSelectionService(SettingsService settings, RecordingDeviceLedger ledger)
{
    /// <summary>
    /// An empty value means no microphone was chosen.
    /// </summary>
    internal const string SettingKey = "selectedMicrophoneId";
    /// <summary>
    /// 16000 samples × 2 bytes × 1 channel = 32000 bytes per second. The recorder's WAV writer uses
    /// the same format, so captured bytes are written as they arrive.
    /// </summary>
    internal static readonly WaveFormat Format = new(16000, 16, 1);

    public string SelectedDeviceId
    {
        get => settings.GetString(SettingKey, "");
        set => settings.SetString(SettingKey, value);
    }

    /// <summary>
    /// There are three outcomes. A chosen id that resolves gives SelectedDevice with its name. A
    /// chosen id that does not resolve gives FallbackToDefault, with a warning logged. No chosen id
    /// gives SystemDefault. Both default cases carry the default endpoint's name, which may be
    /// null.
    /// </summary>
    public async Task<RecordingDeviceResolution> ResolveAsync()
    {
        var id = SelectedDeviceId;
        if (id.Length > 0 && await ledger.FindNameAsync(id).ConfigureAwait(false) is { } name)
            return new(RecordingDeviceResolutionKind.SelectedDevice, name);
        if (id.Length > 0)
            Log.Warning("Selected microphone {Id} is not connected; recording from the default", id);
        return new(id.Length > 0 ? RecordingDeviceResolutionKind.FallbackToDefault : RecordingDeviceResolutionKind.SystemDefault,
            DefaultName());
    }

    /// <summary>
    /// Blocks the calling thread on the asynchronous resolve.
    /// </summary>
    internal WaveInEvent OpenCapture() => OpenCapture(ResolveAsync().GetAwaiter().GetResult());

    // WinMM names are the endpoint name cut to 31 characters; -1 is the wave mapper, which
    // follows the Windows default.
    internal static WaveInEvent OpenCapture(RecordingDeviceResolution device)
    {
        // Only SelectedDevice carries a name from the ledger, so the name is non-null inside the
        // loop. The first WinMM device whose product name starts the endpoint name wins, and no
        // match leaves -1, the default. For example, "Microphone Array (Realtek High Definition
        // Audio)" matches the 31-character "Microphone Array (Realtek High ".
        int number = -1;
        if (device.Kind == RecordingDeviceResolutionKind.SelectedDevice)
            for (int i = 0; i < WaveIn.DeviceCount; i++)
                if (device.Name!.StartsWith(WaveIn.GetCapabilities(i).ProductName, StringComparison.OrdinalIgnoreCase))
                {
                    number = i;
                    break;
                }
        // 50 ms buffers hold 1600 bytes at 32000 bytes per second.
        return new WaveInEvent { DeviceNumber = number, WaveFormat = Format, BufferMilliseconds = 50 };
    }

    /// <summary>
    /// Any failure, such as no capture device at all, gives null, logged only at debug level.
    /// </summary>
    private static string? DefaultName()
    {
        try
        {
            using var enumerator = new MMDeviceEnumerator();
            return enumerator.GetDefaultAudioEndpoint(DataFlow.Capture, Role.Console).FriendlyName;
        }
        catch (Exception ex)
        {
            Log.Debug(ex, "No default capture endpoint");
            return null;
        }
    }
}

internal static class StandingCapturePolicy
{
    /// <summary>
    /// The standing stream is wanted only when all four conditions hold.
    /// </summary>
    internal static bool ShouldStart(bool instantRecordingEnabled, bool hasCompletedOnboarding, bool microphoneAvailable, bool licenseAllowsRecording)
        => instantRecordingEnabled && hasCompletedOnboarding && microphoneAvailable && licenseAllowsRecording;
}

// While instant recording is on the microphone stays open, so a recording claims a running stream
// with the half second before the hotkey instead of waiting for the device to open.
internal sealed class StandingCaptureService(RecordingDeviceSelectionService devices, Func<bool> shouldStart) : IDisposable
{
    /// <summary>
    /// 16000 bytes is half a second at 32000 bytes per second. A stream with no data for more than
    /// 2000 ms counts as stale.
    /// </summary>
    private const int PreRollBytes = 16000;
    private const long StaleMs = 2000;
    /// <summary>
    /// Guards every field below; the capture callbacks take it too.
    /// </summary>
    private readonly object _gate = new();
    private readonly Queue<byte[]> _preRoll = new();
    private WaveInEvent? _capture;
    /// <summary>
    /// The active recording's write callback. While it is set, live chunks go to it instead of the
    /// pre-roll.
    /// </summary>
    private Action<byte[], int>? _claimant;
    private long _lastDataMs;
    private int _preRollBytes;
    private bool _heardSound, _disposed;

    private bool IsStale => Environment.TickCount64 - _lastDataMs > StaleMs;

    /// <summary>
    /// The device is resolved before taking the lock because resolution awaits. A stream is stopped
    /// when it is no longer wanted, or when it is stale and unclaimed; a stale stream still claimed
    /// by a recording is kept. A healthy running stream keeps its device even if the selection has
    /// changed since it started.
    /// </summary>
    public Task EnsureHealthyAsync(string reason) => Task.Run(async () =>
    {
        var device = await devices.ResolveAsync().ConfigureAwait(false);
        lock (_gate)
        {
            if (_disposed) return;
            bool want = shouldStart();
            if (_capture != null && (!want || (IsStale && _claimant == null)))
            {
                Log.Information("Standing capture stops ({Reason}, wanted {Want})", reason, want);
                StopLocked();
            }
            if (!want || _capture != null) return;
            var capture = RecordingDeviceSelectionService.OpenCapture(device);
            // The handlers capture this instance, so events from a stream that has since been
            // replaced are ignored.
            capture.DataAvailable += (_, e) => OnData(capture, e);
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) Log.Warning(e.Exception, "Standing capture stopped");
                // Only the stream that is still current is torn down when it stops by itself, for
                // example on a device error.
                lock (_gate) if (_capture == capture) StopLocked();
            };
            _capture = capture;
            // The timestamp is reset so a freshly opened stream is not stale before its first
            // buffer, and sound must be heard again.
            _lastDataMs = Environment.TickCount64;
            _heardSound = false;
            capture.StartRecording();
            Log.Information("Standing capture started ({Reason}) on {Device}", reason, device.Name ?? "default microphone");
        }
    });

    /// <summary>
    /// Verdicts are checked in order. A stream is claimable only when it is running, unclaimed, not
    /// stale and has carried a non-zero byte. On a claim, the pre-roll is handed to the sink oldest
    /// first inside the lock, so no live chunk can come ahead of it.
    /// </summary>
    internal StandingClaimVerdict TryClaim(Action<byte[], int> sink, out IDisposable? claim)
    {
        lock (_gate)
        {
            claim = null;
            var verdict = _capture == null ? StandingClaimVerdict.NotRunning
                : _claimant != null ? StandingClaimVerdict.AlreadyClaimed
                : IsStale ? StandingClaimVerdict.StaleData
                : !_heardSound ? StandingClaimVerdict.SilentStream
                : StandingClaimVerdict.Claimable;
            if (verdict != StandingClaimVerdict.Claimable) return verdict;
            foreach (var chunk in _preRoll) sink(chunk, chunk.Length);
            _preRoll.Clear();
            _preRollBytes = 0;
            _claimant = sink;
            // Disposing the claim clears the claimant only if it is still this sink, so a late
            // dispose cannot release a later recording's claim.
            claim = new ReleaseOnDispose(() => { lock (_gate) if (_claimant == sink) _claimant = null; });
            return verdict;
        }
    }

    private void OnData(WaveInEvent capture, WaveInEventArgs e)
    {
        lock (_gate)
        {
            // A buffer from a capture that is no longer current is dropped.
            if (_capture != capture) return;
            _lastDataMs = Environment.TickCount64;
            var chunk = e.Buffer.AsSpan(0, e.BytesRecorded).ToArray();
            // A stream of all-zero bytes, such as a muted or gated device, never becomes
            // claimable.
            _heardSound |= chunk.Any(b => b != 0);
            if (_claimant != null)
            {
                _claimant(chunk, chunk.Length);
                return;
            }
            // Whole chunks are dropped oldest first while the total is over 16000 bytes. With
            // 1600-byte chunks, the eleventh chunk brings 17600 and one drop returns it to 16000.
            _preRoll.Enqueue(chunk);
            _preRollBytes += chunk.Length;
            while (_preRollBytes > PreRollBytes) _preRollBytes -= _preRoll.Dequeue().Length;
        }
    }

    /// <summary>
    /// Callers hold the lock. A claimed recording stops receiving data too because the claimant is
    /// cleared.
    /// </summary>
    private void StopLocked()
    {
        var capture = _capture;
        _capture = null;
        _claimant = null;
        _preRoll.Clear();
        _preRollBytes = 0;
        capture?.StopRecording();
        capture?.Dispose();
    }

    /// <summary>
    /// The flag makes every later EnsureHealthyAsync call return without opening a stream.
    /// </summary>
    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            StopLocked();
        }
    }
}

internal sealed class AudioRecorderService(RecordingDeviceSelectionService devices, StandingCaptureService standing,
    SoundFeedbackService sounds, RecordingAudioPreparation preparation, SpeechCutTracker cuts)
{
    private readonly object _gate = new();
    /// <summary>
    /// Non-null exactly while a recording runs; StartRecordingAsync refuses a second one.
    /// </summary>
    private WaveFileWriter? _writer;
    private WaveInEvent? _capture;
    private IDisposable? _claim;
    /// <summary>
    /// Completes when the recorder's own capture stops; it stays null when the standing stream was
    /// claimed.
    /// </summary>
    private TaskCompletionSource? _stopped;
    private string? _path;

    public event Action? MicrophoneCheckSuggested;

    /// <summary>
    /// The start sound plays before the lock and before the running check, so a refused second
    /// start still plays it.
    /// </summary>
    public async Task StartRecordingAsync()
    {
        var device = await devices.ResolveAsync().ConfigureAwait(false);
        sounds.PlayStart();
        lock (_gate)
        {
            if (_writer != null) throw new InvalidOperationException("A recording is already running");
            // A millisecond timestamp in the name keeps two recordings in the same second from
            // colliding.
            _path = Path.Combine(AppPaths.EnsureRecordings(), $"rec_{DateTime.Now:yyyyMMdd_HHmmss_fff}.wav");
            _writer = new WaveFileWriter(_path, RecordingDeviceSelectionService.Format);
            // The standing stream's pre-roll and live chunks reach the file through Write.
            var verdict = standing.TryClaim(Write, out _claim);
            Log.Information("Recording started on {Device} ({Kind}, standing stream {Verdict})",
                device.Name ?? "default microphone", device.Kind, verdict);
            // On a claim, no capture of its own is opened and nothing else needs setting up.
            if (verdict == StandingClaimVerdict.Claimable) return;
            var capture = _capture = RecordingDeviceSelectionService.OpenCapture(device);
            // Continuations run asynchronously, so TrySetResult on the capture's thread does not
            // run the awaiting stop code inline.
            var stopped = _stopped = new(TaskCreationOptions.RunContinuationsAsynchronously);
            capture.DataAvailable += (_, e) => Write(e.Buffer, e.BytesRecorded);
            capture.RecordingStopped += (_, e) =>
            {
                if (e.Exception != null) Log.Warning(e.Exception, "Recording capture stopped with an error");
                stopped.TrySetResult();
            };
            // If the device fails to start, the capture and writer are disposed, the empty file is
            // deleted, the error sound plays and the exception propagates.
            try { capture.StartRecording(); }
            catch
            {
                Reset()?.Dispose();
                File.Delete(_path);
                sounds.PlayError();
                throw;
            }
        }
    }

    public async Task<string?> StopRecordingAsync()
    {
        WaveInEvent? capture;
        IDisposable? claim;
        Task stopped;
        lock (_gate)
        {
            // Returns null when no recording is running.
            if (_writer == null) return null;
            (capture, claim) = (_capture, _claim);
            // A claimed recording has nothing to wait for, so it uses a completed task.
            stopped = _stopped?.Task ?? Task.CompletedTask;
        }
        // Outside our lock: the standing stream writes to us while holding its own.
        claim?.Dispose();
        capture?.StopRecording();
        // The last buffer arrives before RecordingStopped; a device that never reports it is not waited on.
        await Task.WhenAny(stopped, Task.Delay(2000)).ConfigureAwait(false);
        string path;
        lock (_gate)
        {
            // A concurrent stop or cancel may have finished in the meantime; only the caller that
            // still finds the writer gets the path.
            if (_writer == null) return null;
            path = _path!;
            // Disposing the writer finalizes and closes the WAV file before it is prepared or
            // measured.
            Reset()?.Dispose();
        }
        sounds.PlayStop();
        // Started without awaiting, so the standing stream reopens or recovers without delaying
        // the stop.
        _ = standing.EnsureHealthyAsync("recording-stopped");
        var prepared = preparation.Prepare(path);
        Log.Information("Recording stopped: {Path} (silence {Silence}, gain {Gain})", path, prepared.Silence, prepared.Gain);
        // A failure in cut counting is logged and does not fail the stop.
        try
        {
            if (cuts.ObserveAndShouldSuggestCheck(path)) MicrophoneCheckSuggested?.Invoke();
        }
        catch (Exception ex) { Log.Debug(ex, "Speech-cut count failed"); }
        return path;
    }

    public async Task CancelRecordingAsync()
    {
        // Deletes the file only when a recording was actually stopped.
        if (await StopRecordingAsync().ConfigureAwait(false) is { } path) File.Delete(path);
    }

    /// <summary>
    /// Callers hold the lock. The writer is returned for the caller to dispose.
    /// </summary>
    private WaveFileWriter? Reset()
    {
        var writer = _writer;
        _capture?.Dispose();
        _writer = null;
        _capture = null;
        _claim = null;
        _stopped = null;
        return writer;
    }

    private void Write(byte[] buffer, int count)
    {
        // After Reset the writer is null, so buffers that arrive late are dropped.
        lock (_gate) _writer?.Write(buffer, 0, count);
    }
}
