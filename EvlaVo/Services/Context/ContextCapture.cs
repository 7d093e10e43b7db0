/*
 * Declares two empty service classes that have no members.
 */
namespace EvlaVo.Services.Context;

internal sealed class ScreenCaptureService;

internal sealed class SelectedTextService;
