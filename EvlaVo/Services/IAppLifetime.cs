/*
 * Exposes quit requests to services through a reason enum and a separate update-specific entry
 * point.
 */
namespace EvlaVo.Services;

public enum GracefulQuitReason
{
    UpdateApply,
    Uninstall,
    Restart,
}

public interface IAppLifetime
{
    void RequestQuitForUpdate();
    void RequestQuit(GracefulQuitReason reason);
}
