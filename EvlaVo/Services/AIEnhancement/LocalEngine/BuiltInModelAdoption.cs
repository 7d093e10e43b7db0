using System;
using System.Collections.Generic;
using System.Threading;
using System.Threading.Tasks;
using Serilog;
using EvlaVo.Helpers;
using EvlaVo.Services.System;

namespace EvlaVo.Services.AIEnhancement.LocalEngine;

/// <summary>
/// Express setup offers the built-in model.  Picking it records the pick as
/// pending, downloads the model and puts it in use once installed.  A pick
/// whose download had not finished is resumed once at the next start.  When
/// the download fails or is cancelled, the AI switch is removed if no
/// installed built-in model can serve it.
/// </summary>
internal sealed class BuiltInModelAdoption
{
    private readonly SettingsService _settings;
    private readonly Func<string, LocalModelDownloadAttempt> _startDownload;
    private readonly Func<string, bool> _isInstalled;
    private readonly Action<string> _useModel;
    private readonly Action<string> _startFirstUseCheck;
    private readonly Action? _aiSwitchRemoved;
    private readonly Func<AIProvider>? _activeTextProvider;
    private readonly Func<string>? _activeBuiltInModel;
    private readonly Func<bool>? _activePromptIsImage;
    private readonly Func<PromptRoute>? _promptThatWillRun;
    private readonly Func<bool>? _setupOpen;

    // the task's live residency picker
    private readonly Action? _syncResidency;

    // The first-use check runs after the files land; residency follows it.
    // null when nothing was injected.
    private readonly Func<string, Task>? _whenCheckSettled;
    private static ILogger Logger => Log.ForContext<BuiltInModelAdoption>();

    internal BuiltInModelAdoption(SettingsService settings,
        LocalModelStore store, Action<string> useModel,
        Action<string> startFirstUseCheck,
        Action? aiSwitchRemoved = null,
        Func<AIProvider>? activeTextProvider = null,
        Func<string>? activeBuiltInModel = null,
        Func<bool>? activePromptIsImage = null,
        Func<PromptRoute>? promptThatWillRun = null,
        Func<bool>? setupOpen = null,
        Action? syncResidency = null,
        Func<string, Task>? whenCheckSettled = null)
        : this(settings, store.StartDownload, store.IsInstalled,
            useModel, startFirstUseCheck, aiSwitchRemoved,
            activeTextProvider, activeBuiltInModel, activePromptIsImage,
            promptThatWillRun, setupOpen, syncResidency, whenCheckSettled)
    {
        // A cancelled download must not leave the AI switch on with nothing
        // to serve it.
        store.DownloadCancelled += (_ => RemoveAiOnIfNothingCanServe());
    }

    // The download attempts this object is watching, with the generation of
    // the start that last asked for each — asking for a watch already
    // registered reuses that one rather than doubling it, and the generation
    // lets the watch find out when a newer start has taken over.
    private readonly Dictionary<LocalModelDownloadAttempt, long> _watched = [];

    // Bumped by every start; a watch acts only while its generation is the
    // latest and its id is still the pending one.
    private long _generation;
    private bool _resumed;

    internal BuiltInModelAdoption(SettingsService settings,
        Func<string, LocalModelDownloadAttempt> startDownload,
        Func<string, bool> isInstalled,
        Action<string> useModel,
        Action<string> startFirstUseCheck,
        Action? aiSwitchRemoved = null,
        Func<AIProvider>? activeTextProvider = null,
        Func<string>? activeBuiltInModel = null,
        Func<bool>? activePromptIsImage = null,
        Func<PromptRoute>? promptThatWillRun = null,
        Func<bool>? setupOpen = null,
        Action? syncResidency = null,
        Func<string, Task>? whenCheckSettled = null)
    {
        _settings = settings;
        _syncResidency = syncResidency;
        _whenCheckSettled = whenCheckSettled;
        _activeTextProvider = activeTextProvider;
        _activeBuiltInModel = activeBuiltInModel;
        _activePromptIsImage = activePromptIsImage;
        _promptThatWillRun = promptThatWillRun;
        _setupOpen = setupOpen;
        _startDownload = startDownload;
        _isInstalled = isInstalled;
        _useModel = useModel;
        _startFirstUseCheck = startFirstUseCheck;
        _aiSwitchRemoved = aiSwitchRemoved;
    }

    internal void UseNow(string id) => _useModel(id);

    internal Task Start(string id) => StartCore(id, false);

    private Task StartCore(string id, bool resumed)
    {
        // Durable before anything else, so a quit before the download
        // settles still leaves something to finish at the next start.
        _settings.SetString("expressBuiltInPending", id);
        // Turning the switch off for the duration means nothing runs AI clean-up against a model
        // that is not there yet; adoption turns it back on once the model is in use.
        if (_settings.GetBool("aiEnhancementEnabled", false))
        {
            _settings.Remove("aiEnhancementEnabled");
        }
        _settings.Flush();
        // Taken after the pending record is written, so a watch from an earlier start sees a stale
        // generation and leaves the handling to this one.
        long generation = ++_generation;
        if (_isInstalled(id))
        {
            // Nothing to download.
            if (ShouldAdopt())
            {
                _useModel(id);
                Logger.Information(
                    "Express setup: built-in model {LocalModelId} already installed; in use, AI clean-up on", id);
            }
            ClearPending();
            return Task.CompletedTask;
        }
        // A second start for an id whose download is still running may hand back the same attempt,
        // which is why the watch table is keyed by the attempt.
        var attempt = _startDownload(id);
        // Already watched → the same attempt is still downloading; its
        // watcher keeps the handling and takes the new generation.
        bool hadWatcher = _watched.ContainsKey(attempt);
        _watched[attempt] = generation;
        if (hadWatcher)
        {
            return Task.CompletedTask;
        }
        Logger.Information(
            "Express setup: downloading the built-in model {LocalModelId}", id);
        // Only the first start for an attempt awaits it; later starts return at once and the
        // returned task does not track the download.
        return WatchAsync(id, attempt, resumed);
    }

    // The durable record of a pick whose download had not finished: resumed
    // at most once per run.  A record nothing needs any more (unknown or
    // hidden model, adoption no longer holds) is dropped.
    internal Task ResumePending()
    {
        // Set before the record is read, so a second call in the same run does nothing even when
        // the first found no record.
        if (_resumed)
        {
            return Task.CompletedTask;
        }
        _resumed = true;
        var pending = _settings.GetString("expressBuiltInPending", "");
        if (string.IsNullOrEmpty(pending))
        {
            return Task.CompletedTask;
        }
        LocalModelEntry? entry = LocalModelCatalog.Find(pending);
        // A catalog entry that is no longer listed counts as hidden; the switch it may have left
        // on is withdrawn before the record goes.
        bool hidden = entry is not null
            && !LocalModelRecommendation.IsListed(entry, _isInstalled(pending));
        if (entry is null || hidden || !ShouldAdopt())
        {
            if (hidden)
            {
                RemoveAiOnIfNothingCanServe();
            }
            Logger.Information(
                "Express setup: dropping the pending built-in model download (no longer wanted)");
            ClearPending();
            return Task.CompletedTask;
        }
        Logger.Information(
            "Express setup: restarting the built-in model download {LocalModelId}", pending);
        return StartCore(pending, true);
    }

    internal bool ShouldAdopt()
    {
        string pending = _settings.GetString("expressBuiltInPending", "");
        // With no route supplier, the default route is what Serves is checked against.
        var route = _promptThatWillRun?.Invoke() ?? default;
        return SetupAiFinish.AdoptionHolds(
            string.Equals(_settings.GetString("aiProvider", ""), AIProvider.OnThisPc.ToString(), StringComparison.Ordinal),
            _settings.Contains("aiEnhancementEnabled")
                && !_settings.GetBool("aiEnhancementEnabled", false),
            OnThisPcAvailability.IsOffered,
            LocalModelCatalog.Find(pending) is not null,
            SetupAiFinish.Serves(route, pending),
            _settings.GetString(AppDefaults.AiModelKey(AIProvider.OnThisPc), ""),
            pending,
            _isInstalled);
    }

    // Newest start, and still the pending id
    private bool IsPending(string id, long generation) =>
        generation == _generation
        && string.Equals(_settings.GetString("expressBuiltInPending", ""), id, StringComparison.Ordinal);

    private async Task WatchAsync(string id, LocalModelDownloadAttempt attempt, bool resumed)
    {
        try
        {
            var outcome = await attempt.Completion;
            // Cancelled, not failed: Completion resolves for a stopped
            // attempt as well and must not be read as success
            if (attempt.IsCancellationRequested)
            {
                HandleCancelled(id, attempt);
                return;
            }
            switch (outcome)
            {
                case LocalModelDownloadOutcome.Installed:
                    // Runs for every installed outcome, owned or not, so the files just written
                    // get their first-use check either way.
                    _startFirstUseCheck?.Invoke(id);
                    // Ownership means this watch's generation is still the latest and the id is
                    // still the pending one; otherwise a newer start or a cleared record has taken
                    // over.
                    if (!Owns(id, attempt))
                    {
                        Logger.Information(
                            "Express setup: built-in model {LocalModelId} downloaded; not the pending job, nothing switched", id);
                        SyncResidencyAfterCheck(id);
                    }
                    else if (ShouldAdopt())
                    {
                        _useModel(id);
                        Logger.Information(
                            "Express setup: built-in model {LocalModelId} in use, AI clean-up on", id);
                        ClearPending();
                    }
                    else
                    {
                        // The choice changed meanwhile: the model stays
                        // installed, the record is over
                        Logger.Information(
                            "Express setup: built-in model {LocalModelId} downloaded; AI was chosen meanwhile, left as chosen", id);
                        SyncResidencyAfterCheck(id);
                        ClearPending();
                    }
                    break;
                // The pending record is kept here, unlike other failures, so the next start
                // resumes the download.
                case LocalModelDownloadOutcome.RefusedDuringMaintenance:
                    // The record stays for the next start.
                    if (Owns(id, attempt))
                    {
                        RemoveAiOnIfNothingCanServe();
                    }
                    break;
                default:
                    if (Owns(id, attempt))
                    {
                        RemoveAiOnIfNothingCanServe();
                        ClearPending();
                    }
                    break;
            }
        }
        catch (OperationCanceledException) when (attempt.IsCancellationRequested)
        {
            HandleCancelled(id, attempt);
        }
        catch (Exception ex)
        {
            // Read before any clearing, because clearing the record would make the later ownership
            // test fail.
            bool owns = Owns(id, attempt);
            if (owns)
            {
                RemoveAiOnIfNothingCanServe();
            }
            // A first failure keeps the record for one retry at the next start; a failure of that
            // retry clears it, so the pick is tried at most twice.
            if (resumed)
            {
                // No loop: the record is cleared, the next start does not
                // retry
                Logger.Warning(
                    "Express setup: built-in model download failed again ({ErrorType}); not retried", ex.GetType().Name);
                if (owns)
                {
                    ClearPending();
                }
            }
            else
            {
                Logger.Warning(
                    "Express setup: built-in model download did not finish ({ErrorType}); retried once at the next start", ex.GetType().Name);
            }
        }
        finally
        {
            // The attempt is settled (or stopped): the next start may ask
            // for it again
            _watched.Remove(attempt);
        }
    }

    // Residency is synced only once the first-use check has settled.
    private void SyncResidencyAfterCheck(string id)
    {
        var sync = _syncResidency;
        if (sync is null)
        {
            return;
        }
        // When the check-settled task is supplied, sync waits for it; a failing sync there is only
        // logged at debug level because no caller observes the continuation.
        var settled = _whenCheckSettled?.Invoke(id);
        if (settled is null)
        {
            // not injected: sync right away
            sync();
            return;
        }
        _ = settled.ContinueWith(_ =>
        {
            try
            {
                sync();
            }
            catch (Exception ex)
            {
                Logger.Debug(
                    "Express setup: residency sync after the check skipped: {ErrorType}", ex.GetType().Name);
            }
        },
            CancellationToken.None, TaskContinuationOptions.None, TaskScheduler.Default);
    }

    // Removes the AI enhancement switch when the built-in engine is the one
    // chosen and no installed built-in model can serve it.  Left alone while
    // setup is open, when the switch is off, or when the active prompt is an
    // image prompt.
    internal void RemoveAiOnIfNothingCanServe()
    {
        // While setup is open the user is still choosing, so the switch is not touched.
        if (_setupOpen?.Invoke() == true)
        {
            return;
        }
        // When the switch is off or the active prompt is an image prompt, there is nothing for a
        // text model to serve, so the method returns early.
        bool nothingToServe = !_settings.GetBool("aiEnhancementEnabled", false)
            || (_activePromptIsImage?.Invoke() ?? false);
        if (nothingToServe)
        {
            return;
        }
        // The live picker, when supplied, wins over the saved provider, so the check follows what
        // the user is editing right now.
        bool onThisPcChosen = _activeTextProvider is not null
            ? _activeTextProvider() == AIProvider.OnThisPc
            : string.Equals(_settings.GetString("aiProvider", ""), AIProvider.OnThisPc.ToString(), StringComparison.Ordinal);
        if (!onThisPcChosen)
        {
            return;
        }
        string modelId = _activeBuiltInModel is not null
            ? _activeBuiltInModel() ?? ""
            : _settings.GetString(AppDefaults.AiModelKey(AIProvider.OnThisPc), "");
        // Anything short of Ready, including an empty model id, removes the switch.
        var readiness = TextModelReadiness.Of(false, null, modelId, true,
            OnThisPcAvailability.IsOffered, _isInstalled);
        if (readiness == TextReadiness.Ready)
        {
            return;
        }
        Logger.Information(
            "Express setup: AI enhancement switch removed; no installed built-in model can serve it");
        // Removed rather than set to false: ShouldAdopt counts an explicit false as the user
        // having turned AI off.
        _settings.Remove("aiEnhancementEnabled");
        _settings.Flush();
        _aiSwitchRemoved?.Invoke();
    }

    private void ClearPending()
    {
        _settings.Remove("expressBuiltInPending");
        _settings.Flush();
    }

    private bool Owns(string id, LocalModelDownloadAttempt attempt) =>
        _watched.TryGetValue(attempt, out long generation) && IsPending(id, generation);

    private void HandleCancelled(string id, LocalModelDownloadAttempt attempt)
    {
        if (!Owns(id, attempt))
        {
            return; // superseded: a newer start either owns or cleared it
        }
        Logger.Information("Express setup: built-in model download cancelled; not restarted");
        RemoveAiOnIfNothingCanServe();
        ClearPending();
    }
}
