using CommunityToolkit.Mvvm.ComponentModel;

namespace EvlaVo.ViewModels;

// The container provides it; the main window's licence section reads LicenseService itself.
internal sealed class LicenseViewModel : ObservableObject;
