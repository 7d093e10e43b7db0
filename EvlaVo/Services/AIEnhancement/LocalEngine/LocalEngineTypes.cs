/*
 * Declares the internal enums and the launcher interface for the on-machine engine. TryLaunch
 * takes a LlamaLaunchMode, so the aliased mode names below all reach a launch as one of only two
 * values.
 */
namespace EvlaVo.Services.AIEnhancement.LocalEngine;

internal enum FirstUseCheckOutcome
{
    Ready,
    NotMade,
}

internal enum FirstUseCopyResult
{
    NotReady,
    Copied,
    ClipboardFailed,
}

internal enum FirstUseFollowUpKind
{
    Ready,
    NotMade,
}

internal interface ILlamaServerLauncher
{
    ILlamaServerChild TryLaunch(string exePath, string modelPath, string apiKey, LlamaLaunchMode mode, bool thinking = false);
}

/// <summary>
/// Default equals Auto (0) and CpuOnly equals Cpu (1), so four names give two values. A switch may
/// label only one name per value, and ToString on an aliased value may print either name.
/// </summary>
internal enum LlamaLaunchMode
{
    Auto,
    Cpu,
    Default = Auto,
    CpuOnly = Cpu,
}

internal enum LlamaRoute
{
    Gpu,
    Cpu,
}

internal enum LlamaSelfTestVerdict
{
    Unknown,
    Pass,
    Fail,
}

public enum LlamaServerLogLineKind
{
    DeviceSelected,
    LayersOffloaded,
    Thinking,
    ProjectedDeviceMemory,
}

internal enum LocalModelDownloadOutcome
{
    Installed,
    RefusedDuringMaintenance,
    UnknownModel,
}

internal enum LocalModelTier
{
    Light,
    Standard,
    Fast,
    Large,
    Balanced,
    Best,
}

internal enum RetiredOfferKind
{
    None,
    Switch,
    DownloadAndSwitch,
    Switching,
}

internal enum RetiredSwitchResult
{
    Switched,
    Cancelled,
    DownloadFailed,
    RefusedDuringMaintenance,
    CheckNotSettled,
    TooSlow,
    ChoseAnother,
    Failed,
}
