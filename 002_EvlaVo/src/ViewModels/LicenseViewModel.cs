using CommunityToolkit.Mvvm.ComponentModel;
using EvlaVo.Helpers;
using EvlaVo.Services.Licensing;

namespace EvlaVo.ViewModels;

internal sealed partial class LicenseViewModel : ObservableObject
{
    private readonly LicenseService _license;

    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(PanelKind), nameof(IsRecordingBlocked))]
    private LicenseStatus _status;

    public LicenseViewModel(LicenseService license)
    {
        _license = license;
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
    }
}
