using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using EvlaVo.Helpers;
using EvlaVo.Services.Licensing;

namespace EvlaVo.ViewModels;

internal sealed partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseService _license;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PanelKind), nameof(IsRecordingBlocked))]
    private LicenseStatus _status;

    [ObservableProperty] private int? _tryoutDaysLeft;
    [ObservableProperty] private string _keyInput = "";
    [ObservableProperty] private string? _message;

    public LicenseViewModel(LicenseService license)
    {
        _license = license;
        _keyInput = license.StoredKey;
        Refresh();
    }

    public bool IsRecordingBlocked => LicenseService.IsRecordingBlocked(Status);

    public LicensePanelKind PanelKind => Status switch
    {
        LicenseStatus.Activated => LicensePanelKind.Activated,
        LicenseStatus.OfflineGrace => LicensePanelKind.OfflineGrace,
        LicenseStatus.GraceExpired => LicensePanelKind.NeedsRevalidation,
        LicenseStatus.Invalid => LicensePanelKind.Invalid,
        LicenseStatus.DisabledReadOnly => LicensePanelKind.Disabled,
        LicenseStatus.FirstRunGrace => LicensePanelKind.Tryout,
        _ => LicensePanelKind.KeyEntry,
    };

    public void Refresh()
    {
        Status = _license.GetCachedStatus();
        TryoutDaysLeft = _license.TryoutDaysLeft(DateTime.UtcNow);
    }

    [RelayCommand]
    private async Task ActivateAsync()
    {
        if (string.IsNullOrWhiteSpace(KeyInput)) return;
        (_, Message) = await _license.ActivateAsync(KeyInput);
        Refresh();
    }

    [RelayCommand]
    private async Task RevalidateAsync()
    {
        (_, Message) = await _license.RevalidateAsync();
        Refresh();
    }

    [RelayCommand]
    private void StartTryout()
    {
        Message = _license.StartTryout() == TrialStartOutcome.PersistenceFailed ? "The tryout could not be started on this PC." : null;
        Refresh();
    }
}
