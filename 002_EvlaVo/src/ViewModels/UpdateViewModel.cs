using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvlaVo.Services.Updates;

namespace EvlaVo.ViewModels;

internal sealed partial class UpdateViewModel(IUpdateService updates) : ObservableObject
{
    [ObservableProperty] private string? _status;
    [ObservableProperty] private bool _isBusy;

    public string CurrentVersion => updates.CurrentVersion;
    public string? PendingVersion => updates.PendingUpdateVersion;
    public DateTime? LastCheckedUtc => updates.LastCheckedUtc;

    [RelayCommand]
    private async Task CheckAsync()
    {
        IsBusy = true;
        var r = await updates.CheckForUpdatesAsync(true);
        Status = r.Outcome switch
        {
            UpdateCheckOutcome.UpToDate => "EvlaVo is up to date.",
            UpdateCheckOutcome.UpdateAvailable => $"Version {r.Version} is available.",
            UpdateCheckOutcome.Disabled => "Update checks are off in this build.",
            _ => $"The update check failed: {r.Error}",
        };
        IsBusy = false;
        OnPropertyChanged(nameof(PendingVersion));
        OnPropertyChanged(nameof(LastCheckedUtc));
    }

    [RelayCommand]
    private async Task ApplyAsync()
    {
        IsBusy = true;
        var r = await updates.ApplyAndRestartAsync();
        Status = r.Outcome switch
        {
            ApplyOutcome.ApplyInitiated => "Restarting into the update…",
            ApplyOutcome.NotPending => "No update is waiting.",
            _ => r.Message,
        };
        IsBusy = false;
    }
}
