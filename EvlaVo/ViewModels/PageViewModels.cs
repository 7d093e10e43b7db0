/*
 * Page view models seeded from SettingsService and AIEnhancementService, which the main window
 * binds and updates. EnhancementViewModel writes its enable switch back to settings and asks the
 * AI service to sync the built-in engine's residency. ReloadFromSettings re-reads all three values
 * from the same sources.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.System;

namespace EvlaVo.ViewModels;

internal sealed partial class ModelManagementViewModel(SettingsService settings) : ObservableObject
{
    /// <summary>
    /// Falls back to "ggml-small-q8_0" when no model name is saved; it is read once, at
    /// construction.
    /// </summary>
    [ObservableProperty] private string _selectedModelName = settings.GetString("selectedModelName", "ggml-small-q8_0");
}

internal sealed partial class EnhancementViewModel(SettingsService settings, AIEnhancementService ai) : ObservableObject
{
    [ObservableProperty] private bool _isEnabled = settings.GetBool("aiEnhancementEnabled", false);
    [ObservableProperty] private AIProvider _selectedProvider = ai.SelectedProvider;
    [ObservableProperty] private string _selectedModel = ai.SelectedModel;

    /// <summary>
    /// The toolkit calls this only when the value actually changes, so a reload that reads back the
    /// same value neither rewrites the setting nor resyncs.
    /// </summary>
    partial void OnIsEnabledChanged(bool value)
    {
        settings.SetBool("aiEnhancementEnabled", value);
        // Runs after the setting is written, so the sync sees the new switch state.
        ai.SyncOnThisPcResidency();
    }

    /// <summary>
    /// Points the view model at the built-in engine and the given model id; each assignment raises
    /// PropertyChanged for listeners.
    /// </summary>
    public void UseBuiltInModel(string id)
    {
        SelectedProvider = AIProvider.OnThisPc;
        SelectedModel = id;
    }

    /// <summary>
    /// Pulls all three values back from settings and the AI service, overwriting anything set on
    /// the view model since.
    /// </summary>
    public void ReloadFromSettings()
    {
        IsEnabled = settings.GetBool("aiEnhancementEnabled", false);
        SelectedProvider = ai.SelectedProvider;
        SelectedModel = ai.SelectedModel;
    }

    // The built-in engine is listed only where it can run, unless the previous run used it.
    public static IEnumerable<AIProvider> ProvidersIncluding(AIProvider previous) =>
        Enum.GetValues<AIProvider>().Where(p => p != AIProvider.OnThisPc || OnThisPcAvailability.IsOffered || p == previous);
}

// The pages that bind these are built in code elsewhere; the container only has to provide them.
internal sealed class SettingsViewModel : ObservableObject;

internal sealed class HistoryViewModel : ObservableObject;

internal sealed class DictionaryViewModel : ObservableObject;

internal sealed class AppModeSetupCoordinator;
