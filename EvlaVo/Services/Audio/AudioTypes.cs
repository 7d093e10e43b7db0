/*
 * Declares the render-endpoint controller contract and two audio enums; Unmute addresses a device
 * by endpoint id, while muting targets the default one.
 */
namespace EvlaVo.Services.Audio;

public interface IRenderEndpointController
{
    RenderMuteAttempt MuteDefaultIfUnmuted();
    RenderUnmuteOutcome Unmute(string endpointId);
}

public enum RecordingDeviceResolutionKind
{
    SystemDefault,
    SelectedDevice,
    FallbackToDefault,
}

public enum RenderUnmuteOutcome
{
    Unmuted,
    EndpointGone,
}
