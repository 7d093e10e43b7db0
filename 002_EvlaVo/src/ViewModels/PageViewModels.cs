using System.Collections.ObjectModel;
using CommunityToolkit.Mvvm.ComponentModel;
using EvlaVo.Services.AIEnhancement;
using EvlaVo.Services.AIEnhancement.LocalEngine;
using EvlaVo.Services.System;

namespace EvlaVo.ViewModels;

internal sealed partial class ModelManagementViewModel(SettingsService settings) : ObservableObject
{
    [ObservableProperty] private string _selectedModelName = settings.GetString("selectedModelName", "ggml-small-q8_0");

    // A model whose download the user stopped stays on the list, so its row can start it again.
    public ObservableCollection<string> KeptCancelledModels { get; } = [];

    public void KeepCancelledModelListed(string modelName)
    {
        if (!KeptCancelledModels.Contains(modelName)) KeptCancelledModels.Add(modelName);
    }
}

internal sealed partial class EnhancementViewModel(SettingsService settings, AIEnhancementService ai, LocalModelStore store)
    : ObservableObject
{
    [ObservableProperty] private bool _isEnabled = settings.GetBool("aiEnhancementEnabled", false);
    [ObservableProperty] private AIProvider _selectedProvider = ai.SelectedProvider;
    [ObservableProperty] private string _selectedModel = ai.SelectedModel;

    public ObservableCollection<string> OnThisPcModels { get; } = [];

    partial void OnIsEnabledChanged(bool value)
    {
        settings.SetBool("aiEnhancementEnabled", value);
        ai.SyncOnThisPcResidency();
    }

    public void UseBuiltInModel(string id)
    {
        SelectedProvider = AIProvider.OnThisPc;
        SelectedModel = id;
    }

    public void RefreshOnThisPcModels()
    {
        OnThisPcModels.Clear();
        foreach (var m in LocalModelCatalog.Models.Where(m => store.IsInstalled(m.Id))) OnThisPcModels.Add(m.Id);
    }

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
